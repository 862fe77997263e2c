/*
 * Immutable records describing a GIF provider's status, a page of search results with an optional
 * cursor for the next page, and a GIF attachment. They hold data only and have no behavior.
 */
namespace Quorum.Contracts;

public sealed record GifProviderStatusResponse(
    bool IsConfigured,
    string Provider,
    string Attribution,
    string SearchPlaceholder,
    string ContentPolicy);

/// <summary>
/// SelectionToken is the only optional parameter and defaults to null when omitted.
/// </summary>
public sealed record GifSearchResult(
    string Id,
    string Title,
    string PreviewUrl,
    string MediaUrl,
    string ShareUrl,
    int Width,
    int Height,
    string Attribution,
    string? SelectionToken = null);

public sealed record GifAttachment(
    string Provider,
    string ProviderContentId,
    string Title,
    string MediaUrl,
    string PreviewUrl,
    string ShareUrl,
    int Width,
    int Height,
    string Attribution);

public sealed record GifSearchResponse(IReadOnlyList<GifSearchResult> Results, string? NextCursor);
