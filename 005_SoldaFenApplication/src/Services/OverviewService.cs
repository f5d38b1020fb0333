/*
 * Serves the hub's overview content, which is one description text plus news items. GetPublicAsync
 * needs no operator and shows at most five published items. The admin methods first check for an
 * active Admin or SuperAdmin, then read, edit or create content, and save an audit log entry in
 * the same SaveChangesAsync call as the change. Both read methods finish synchronously and wrap
 * their result in a completed task.
 */
using System.Text.Json;
using SoldaFen.Application.Abstractions;
using SoldaFen.Application.Common;
using SoldaFen.Contracts;
using SoldaFen.Domain.Entities;
using SoldaFen.Domain.Enums;

namespace SoldaFen.Application.Services;

/// <summary>
/// Public and administrative hub communication.
/// </summary>
public sealed class OverviewService(ISoldaFenDataSession data, IClock clock)
{
    private readonly ISoldaFenDataSession _data = data;
    private readonly IClock _clock = clock;

    public Task<OverviewResponse> GetPublicAsync(CancellationToken ct = default)
    {
        // A missing description row yields an empty string rather than null.
        var description = _data.HubOverview
            .Where(x => x.Id == HubOverviewContent.SingletonId)
            .Select(x => x.Description)
            .SingleOrDefault() ?? string.Empty;
        // Items are ordered newest published first, with CreatedAtUtc breaking ties between equal
        // publish times; AsEnumerable makes the ToResponse mapping run in memory after the query.
        var news = _data.HubNews
            .Where(x => x.IsPublished)
            .OrderByDescending(x => x.PublishedAtUtc)
            .ThenByDescending(x => x.CreatedAtUtc)
            .Take(5)
            .AsEnumerable()
            .Select(ToResponse)
            .ToArray();
        return Task.FromResult(new OverviewResponse(description, news));
    }

    public Task<AdminOverviewResponse> GetAdminAsync(Guid operatorId, CancellationToken ct = default)
    {
        RequireAdmin(operatorId);
        var description = _data.HubOverview
            .Where(x => x.Id == HubOverviewContent.SingletonId)
            .Select(x => x.Description)
            .SingleOrDefault() ?? string.Empty;
        // Admins see every item, drafts included, ordered by last update and with no limit.
        var news = _data.HubNews
            .OrderByDescending(x => x.UpdatedAtUtc)
            .AsEnumerable()
            .Select(ToResponse)
            .ToArray();
        return Task.FromResult(new AdminOverviewResponse(description, news));
    }

    public async Task<AdminOverviewResponse> UpdateDescriptionAsync(Guid operatorId, UpdateOverviewRequest request, CancellationToken ct = default)
    {
        RequireAdmin(operatorId);
        // Length is checked before trimming, so a 3998-character text with three spaces around it
        // (4001 in all) is rejected, even though 3998 characters would be stored.
        if (request.Description is null || request.Description.Length > 4000)
        {
            throw new ValidationException("Overview description is too long.");
        }
        var singleton = _data.HubOverview.SingleOrDefault(x => x.Id == HubOverviewContent.SingletonId);
        var oldDescription = singleton?.Description ?? string.Empty;
        if (singleton is null)
        {
            _data.Add(new HubOverviewContent(request.Description.Trim(), _clock.UtcNow));
        }
        else
        {
            singleton.Update(request.Description.Trim(), _clock.UtcNow);
        }
        _data.Add(new AdminAuditLog(operatorId, "OverviewDescriptionChanged", "HubOverview", "main", JsonSerializer.Serialize(oldDescription), JsonSerializer.Serialize(request.Description.Trim()), null, _clock.UtcNow));
        await _data.SaveChangesAsync(ct);
        // Reloads through GetAdminAsync, which repeats the admin check and returns the description
        // together with the full news list.
        return await GetAdminAsync(operatorId, ct);
    }

    public async Task<NewsResponse> SaveNewsAsync(Guid operatorId, Guid? id, SaveNewsRequest request, CancellationToken ct = default)
    {
        RequireAdmin(operatorId);
        var title = request.Title?.Trim() ?? string.Empty;
        var summary = request.Summary?.Trim() ?? string.Empty;
        // Null inputs become empty strings, so a missing title or summary fails the one-character
        // minimum; both limits apply to the trimmed text.
        if (title.Length is < 1 or > 200 || summary.Length is < 1 or > 1000)
        {
            throw new ValidationException("News title or summary is invalid.");
        }
        HubNewsItem item;
        string? oldJson = null;
        if (id.HasValue)
        {
            item = _data.HubNews.SingleOrDefault(x => x.Id == id.Value)
                ?? throw new NotFoundException("News item not found.");
            // Serialized before Update so the audit entry keeps the previous values; a new item
            // has no previous state, so oldJson stays null.
            oldJson = JsonSerializer.Serialize(ToResponse(item));
            item.Update(title, summary, request.IsPublished, _clock.UtcNow);
        }
        else
        {
            item = new HubNewsItem(title, summary, request.IsPublished, _clock.UtcNow);
            _data.Add(item);
        }
        var result = ToResponse(item);
        // The audit action name follows whether an id was supplied: NewsUpdated for an edit and
        // NewsCreated for a new item.
        _data.Add(new AdminAuditLog(operatorId, id.HasValue ? "NewsUpdated" : "NewsCreated", "HubNews", item.Id.ToString(), oldJson, JsonSerializer.Serialize(result), null, _clock.UtcNow));
        await _data.SaveChangesAsync(ct);
        return result;
    }

    private void RequireAdmin(Guid operatorId)
    {
        var admin = _data.Users.SingleOrDefault(x => x.Id == operatorId);
        if (admin is null || admin.Status != UserStatus.Active || admin.PermissionLevel is not PermissionLevel.Admin and not PermissionLevel.SuperAdmin)
        {
            throw new ForbiddenException("Active Admin permission required.");
        }
    }

    private static NewsResponse ToResponse(HubNewsItem item) => new(
        item.Id, item.Title, item.Summary, item.IsPublished, item.PublishedAtUtc);
}
