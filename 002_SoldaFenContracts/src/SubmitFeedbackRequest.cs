namespace SoldaFen.Contracts;

/// <summary>
/// 应用 DApp 内采集用户反馈并提交到 SoldaFen 后端的请求契约。
/// </summary>
public sealed record SubmitFeedbackRequest(
    Guid ApplicationId,
    string ApplicationVersion,
    string Title,
    string Content,
    string IdempotencyKey);
