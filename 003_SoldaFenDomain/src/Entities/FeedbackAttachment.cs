/*
 * Links a stored object, by key, MIME type and byte size, to one feedback entry, keeping the
 * values as given with no trimming or checks.
 */
namespace SoldaFen.Domain.Entities;

public sealed class FeedbackAttachment : EntityBase
{
    public Guid FeedbackId { get; private set; }
    public string ObjectKey { get; private set; } = string.Empty;
    public string MimeType { get; private set; } = string.Empty;
    public long Size { get; private set; }

    private FeedbackAttachment() { }

    public FeedbackAttachment(Guid feedbackId, string objectKey, string mimeType, long size)
    {
        FeedbackId = feedbackId;
        ObjectKey = objectKey;
        MimeType = mimeType;
        Size = size;
    }
}
