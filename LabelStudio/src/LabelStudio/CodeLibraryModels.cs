using System.Collections.Generic;

namespace LabelStudio;

/// <summary>
/// Stores one reusable code or URL entry.
/// </summary>
/// <param name="Id">The stable record identifier.</param>
/// <param name="Code">The reusable value, such as a scan value or URL.</param>
/// <param name="Symbology">The preferred symbology for this record.</param>
/// <param name="Title">The human-readable record title.</param>
/// <param name="Fields">The metadata fields associated with this record.</param>
public sealed record CodeRecord(
    string Id,
    string Code,
    string Symbology,
    string Title,
    Dictionary<string, string> Fields);

/// <summary>
/// Describes an evolving code catalogue.
/// </summary>
/// <param name="Version">The document schema version.</param>
/// <param name="Title">The user-facing catalogue title.</param>
/// <param name="Records">The code records in the catalogue.</param>
/// <param name="ImportedSources">The import sources already merged into the catalogue.</param>
public sealed record CodeCatalogueDocument(
    int Version,
    string Title,
    List<CodeRecord> Records,
    List<string> ImportedSources);

/// <summary>
/// Wraps a code-catalogue document with its current revision.
/// </summary>
/// <param name="Document">The code-catalogue document.</param>
/// <param name="Revision">The current revision number.</param>
public sealed record CodeCatalogueFile(
    CodeCatalogueDocument Document,
    long Revision);
