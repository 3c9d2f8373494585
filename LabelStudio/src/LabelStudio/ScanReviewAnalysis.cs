using System.Collections.Generic;

namespace LabelStudio;

public sealed record ScanReviewRecord(
    string Id,
    string Value,
    string Symbology,
    string SourceKind,
    string SourceReference,
    string SourceSha256,
    string CapturedUtc,
    string Title,
    string Notes,
    bool Reviewed);

/// <summary>
/// Equality compares Records and ImportedSources by reference, so documents with identical contents
/// are unequal. ScanReviewData hands out Records as a read-only list, so a captured record cannot
/// be replaced in place.
/// </summary>
public sealed record ScanReviewDocument(
    int Version,
    string Product,
    string Identity,
    string Title,
    IList<ScanReviewRecord> Records,
    List<string> ImportedSources);

/// <summary>
/// Equality compares Flags by reference, not element by element.
/// </summary>
public sealed record ScanReviewAnalysis(
    string ContentType,
    string Scheme,
    string HostAscii,
    string HostUnicode,
    string EscapedPreview,
    string[] Flags,
    string Summary);

public sealed record ScanReviewDecoded(
    string Value,
    string Symbology,
    string SourceKind,
    string SourceReference,
    string SourceSha256);
