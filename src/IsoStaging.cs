/*
 * Declares records for ISO inspection progress and for the staged image's folder, path, hash and
 * size.
 */
using System.Security.Cryptography;

namespace QuasaLia;

public sealed record IsoInspectionProgress(string Detail, double Percent);
public sealed record IsoStagingResult(
    string DirectoryPath,
    string PrimaryImagePath,
    string SwmPattern,
    string PrimaryImageSha256,
    long PrimaryImageBytes);
