/*
 * Validates a disc image as Windows setup media and later copies its Windows image files into a
 * locked-down staging folder. ValidateAsync opens the image with DiscUtils as UDF or ISO 9660,
 * finds the install image or split parts, reads the WIM XML manifest into IsoImageInfo records and
 * then hashes the whole ISO. ExtractImageFilesAsync must receive that validation result: it hashes
 * the ISO again, refuses to continue on any mismatch, copies each image file while hashing it and
 * re-parses the staged WIM to compare it with the approved metadata. TryDeleteStagingDirectory
 * deletes only folders that carry the marker file written during staging.
 */
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DiscUtils;
using DiscUtils.Iso9660;
using DiscUtils.Streams;
using DiscUtils.Udf;
using DiscUtils.Wim;

namespace QuasaLia;

public static class IsoInspector
{
    /// <summary>
    /// Shared size of 4 MiB (4,194,304) used for FileStream buffers, read buffers and the
    /// manifest's character cap.
    /// </summary>
    private const int BufferSize = 4 * 1024 * 1024;

    /// <summary>
    /// Reports progress 2 while reading the disc and then 10 to 100 while hashing, so the hash pass
    /// takes most of the bar.
    /// </summary>
    public static async Task<IsoValidation> ValidateAsync(
        string isoPath,
        IProgress<IsoInspectionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(isoPath))
            throw new ArgumentException("Choose a Windows ISO first.", nameof(isoPath));

        string fullPath = Path.GetFullPath(isoPath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The selected ISO file could not be found.", fullPath);

        // Held open with FileShare.Read until the hash is done, so other processes cannot open the
        // ISO for writing between inspection and hashing.
        FileStream isoLock = OpenIso(fullPath);
        try
        {
            progress?.Report(new IsoInspectionProgress(
                "Reading Windows setup files directly from the ISO…", 2));

            IsoValidation validation;
            // A second handle is used for reading; the lock handle above stays untouched.
            await using (FileStream isoStream = OpenIso(fullPath))
            using (DiscFileSystem fileSystem = OpenFileSystem(isoStream))
            {
                bool hasSetup = fileSystem.FileExists(@"\setup.exe");
                bool hasBootWim = fileSystem.FileExists(@"\sources\boot.wim");
                List<string> images = FindImageFiles(fileSystem);

                // Non-setup media returns early without a hash. ExtractImageFilesAsync rejects
                // such a result because IsWindowsSetupIso is false. The checked sum throws
                // OverflowException rather than wrapping.
                if (!hasSetup || !hasBootWim || images.Count == 0)
                {
                    return new IsoValidation
                    {
                        IsWindowsSetupIso = false,
                        ImageFiles = images,
                        ImageFile = images.FirstOrDefault() is { } first ? Path.GetFileName(first) : string.Empty,
                        ImageContainerBytes = images.Aggregate(0UL, (total, path) => checked(total + (ulong)fileSystem.GetFileInfo(path).Length))
                    };
                }

                // FindImageFiles returns either a single .wim/.esd or split parts sorted with part
                // 1 first, so index 0 is always the primary file.
                string primaryImagePath = images[0];
                bool primaryIsSplit = string.Equals(
                    Path.GetExtension(primaryImagePath),
                    ".swm",
                    StringComparison.OrdinalIgnoreCase);

                bool imageMetadataPending = false;
                List<IsoImageInfo> imageInfos;
                // Split images get a single placeholder entry, so the count check below passes and
                // ImageMetadataPending tells the caller the real list is unknown.
                if (primaryIsSplit)
                {
                    imageMetadataPending = true;
                    imageInfos =
                    [
                        new IsoImageInfo
                        {
                            ImageIndex = 1,
                            ImageName = "Split Windows image (not supported in this preview)",
                            Architecture = "Unknown",
                            ExpandedSizeBytes = 0
                        }
                    ];
                }
                else
                {
                    using SparseStream imageStream = fileSystem.OpenFile(primaryImagePath, FileMode.Open, FileAccess.Read);
                    // Only the primary container is opened; its manifest must agree with the
                    // header's image count or validation fails.
                    WimFile wim = new(imageStream);
                    imageInfos = ParseImages(wim.Manifest);
                    if (imageInfos.Count != wim.ImageCount)
                        throw new InvalidDataException(
                            $"The Windows image manifest lists {imageInfos.Count} images, but its header reports {wim.ImageCount}.");
                }

                if (imageInfos.Count == 0)
                    throw new InvalidDataException("The Windows image container does not list an installable image.");

                // ImageContainerBytes sums every part and later serves as the denominator for
                // extraction progress.
                validation = new()
                {
                    IsWindowsSetupIso = true,
                    ImageMetadataPending = imageMetadataPending,
                    ImageFile = Path.GetFileName(primaryImagePath),
                    ImageFiles = images,
                    ImageContainerBytes = images.Aggregate(0UL, (total, path) => checked(total + (ulong)fileSystem.GetFileInfo(path).Length)),
                    ImageCount = imageInfos.Count,
                    Images = imageInfos
                };
            }

            progress?.Report(new IsoInspectionProgress("Verifying the complete ISO file…", 10));
            // The hex hash recorded here is what ExtractImageFilesAsync compares against before it
            // stages anything.
            validation.Sha256 = await ComputeSha256Async(fullPath, progress, cancellationToken).ConfigureAwait(false);
            progress?.Report(new IsoInspectionProgress("Windows setup ISO verified.", 100));
            return validation;
        }
        finally
        {
            // Released only after hashing, so the lock covers the whole validation including the
            // hash pass.
            await isoLock.DisposeAsync();
        }
    }

    /// <summary>
    /// Rechecks the ISO against the approved hash, then copies the Windows image
    /// source file(s) from the ISO into <paramref name="destinationDirectory"/>.
    /// The result carries the SHA-256 and size of the staged primary image.
    /// </summary>
    public static async Task<IsoStagingResult> ExtractImageFilesAsync(
        string isoPath,
        IsoValidation validation,
        string destinationDirectory,
        IProgress<IsoInspectionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(validation);
        // Requires a result from a successful ValidateAsync run; an empty file list would leave
        // nothing to stage.
        if (!validation.IsWindowsSetupIso || validation.ImageFiles.Count == 0)
            throw new InvalidOperationException("The ISO validation result does not contain a Windows image source.");

        // Keep the source file locked and verify the exact ISO bytes once more
        // before staging. This detects replacement, even if the file is restored
        // to its prior last-write timestamp.
        string fullIsoPath = Path.GetFullPath(isoPath);
        await using FileStream isoLock = OpenIso(fullIsoPath);

        string actualSha256 = await ComputeSha256Async(
            fullIsoPath,
            progress,
            cancellationToken,
            0,
            30,
            "Rechecking the approved ISO before staging…").ConfigureAwait(false);
        // A blank stored hash counts as a mismatch. Comparison ignores case because the hash is
        // uppercase hex.
        if (string.IsNullOrWhiteSpace(validation.Sha256) ||
            !string.Equals(actualSha256, validation.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The ISO changed after it was approved. Choose it again before installing.");
        }

        // The folder must not exist yet, so everything inside it comes from this run and the
        // cleanup below may remove it.
        string destination = Path.GetFullPath(destinationDirectory);
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("The private installation-staging folder already exists.");

        // Set once the folder exists, which tells the catch block whether an empty leftover folder
        // belongs to this call.
        bool destinationCreatedByInstaller = false;
        try
        {
            CreatePrivateStagingDirectory(destination);
            destinationCreatedByInstaller = true;
            // The marker file must exist before any image is copied, because
            // TryDeleteStagingDirectory refuses to delete folders without it.
            await File.WriteAllTextAsync(
                Path.Combine(destination, ".valmelix-staging"),
                "ValmeLix Installer temporary files",
                cancellationToken).ConfigureAwait(false);

            // Progress for the copy stage spans 30 to 95. Example: with 1,000 total bytes and 500
            // copied, 30 + 500×65/1000 = 62.5.
            long totalBytes = checked((long)validation.ImageContainerBytes);
            long completedBytes = 0;

            await using FileStream isoStream = OpenIso(fullIsoPath);
            using DiscFileSystem fileSystem = OpenFileSystem(isoStream);
            List<string> outputPaths = new(validation.ImageFiles.Count);
            string? primaryImageHash = null;
            long primaryImageBytes = 0;

            // Each part is rechecked on the disc and copied under its bare file name, so ISO
            // directory paths never reach the destination.
            foreach (string imagePath in validation.ImageFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!fileSystem.FileExists(imagePath))
                    throw new InvalidDataException(
                        $"The ISO image file {Path.GetFileName(imagePath)} disappeared after validation.");

                string fileName = Path.GetFileName(imagePath);
                // Rejects names that are empty or contain invalid file name characters before they
                // are combined into an output path.
                if (string.IsNullOrWhiteSpace(fileName) ||
                    fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new InvalidDataException("The ISO contains an unsafe Windows image filename.");
                }

                string outputPath = Path.Combine(destination, fileName);
                // Duplicate names are checked ignoring case, because two parts differing only by
                // case would map to the same staged file.
                if (outputPaths.Contains(outputPath, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("The ISO contains duplicate Windows image filenames.");

                using SparseStream source = fileSystem.OpenFile(imagePath, FileMode.Open, FileAccess.Read);
                // CreateNew fails if the file already exists, so nothing already in the folder is
                // overwritten.
                await using FileStream output = new(
                    outputPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                using IncrementalHash stagedHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[BufferSize];
                while (true)
                {
                    int read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                        break;

                    // Hash the same bytes that are written to the private
                    // staging directory.
                    stagedHash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    completedBytes += read;
                    // When the validated size is zero, progress stays at 30 instead of dividing by
                    // zero; the clamp keeps the value within 30 to 95.
                    double progressValue = totalBytes <= 0
                        ? 30
                        : 30 + Math.Clamp(completedBytes * 65d / totalBytes, 0, 65);
                    progress?.Report(new IsoInspectionProgress(
                        $"Preparing {fileName} for Windows Setup…",
                        progressValue));
                }

                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The staged length must equal the source length; a short copy throws and triggers
                // cleanup.
                if (output.Length != source.Length)
                    throw new IOException($"Windows image staging stopped early for {fileName}.");

                // Only the file matching the recorded primary name keeps its hash and size; hashes
                // of other split parts are thrown away.
                if (string.Equals(fileName, validation.ImageFile, StringComparison.OrdinalIgnoreCase))
                {
                    primaryImageHash = Convert.ToHexString(stagedHash.GetHashAndReset());
                    primaryImageBytes = output.Length;
                }

                outputPaths.Add(outputPath);
            }

            string primary = Path.Combine(destination, validation.ImageFile);
            if (!File.Exists(primary))
                throw new IOException("The primary staged Windows image is missing.");
            // Fails if no copied file matched the primary name or if the primary was empty.
            if (string.IsNullOrWhiteSpace(primaryImageHash) || primaryImageBytes <= 0)
                throw new IOException("The staged Windows image checksum could not be recorded.");

            bool primaryIsSplit = string.Equals(
                Path.GetExtension(primary),
                ".swm",
                StringComparison.OrdinalIgnoreCase);

            // Split sets were never parsed during validation, so only single-file images get the
            // post-copy metadata comparison.
            if (!primaryIsSplit)
            {
                await using FileStream stagedImageStream = new(
                    primary,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    BufferSize,
                    FileOptions.RandomAccess | FileOptions.Asynchronous);

                WimFile stagedWim = new(stagedImageStream);
                List<IsoImageInfo> stagedImages = ParseImages(stagedWim.Manifest);
                // Compares the staged manifest entry by entry with the approved list, in index
                // order, on index, exact name, architecture, size and version fields.
                if (stagedWim.ImageCount != validation.ImageCount ||
                    stagedImages.Count != validation.Images.Count ||
                    stagedImages.Where((image, index) =>
                        image.ImageIndex != validation.Images[index].ImageIndex ||
                        !string.Equals(image.ImageName, validation.Images[index].ImageName, StringComparison.Ordinal) ||
                        !string.Equals(image.Architecture, validation.Images[index].Architecture, StringComparison.OrdinalIgnoreCase) ||
                        image.ExpandedSizeBytes != validation.Images[index].ExpandedSizeBytes ||
                        image.VersionMajor != validation.Images[index].VersionMajor ||
                        image.VersionMinor != validation.Images[index].VersionMinor ||
                        image.Build != validation.Images[index].Build).Any())
                {
                    throw new InvalidDataException("The staged Windows image metadata does not match the ISO that was approved.");
                }
            }

            progress?.Report(new IsoInspectionProgress("Windows installation files are ready.", 100));
            // For split sets the third value is a wildcard path covering every staged part; it is
            // null for single-file images.
            return new IsoStagingResult(
                destination,
                primary,
                primaryIsSplit ? Path.Combine(destination, "install*.swm") : null,
                primaryImageHash,
                primaryImageBytes);
        }
        catch
        {
            // If marker-based deletion fails but this call created the folder, for example when
            // writing the marker failed, the folder is still removed, but only if it is empty.
            if (!TryDeleteStagingDirectory(destination) && destinationCreatedByInstaller)
            {
                try
                {
                    if (Directory.Exists(destination) &&
                        !Directory.EnumerateFileSystemEntries(destination).Any())
                    {
                        Directory.Delete(destination);
                    }
                }
                catch
                {
                    // Report the original preparation failure.
                }
            }

            // Rethrows the original exception after cleanup, keeping its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Returns true when nothing is left to delete, including blank input and folders that no
    /// longer exist. It returns false when the folder is kept or cannot be removed.
    /// </summary>
    public static bool TryDeleteStagingDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return true;

        string fullPath = Path.GetFullPath(directory);
        try
        {
            if (!Directory.Exists(fullPath))
                return true;

            const string ownershipMarker = ".valmelix-staging";
            string markerPath = Path.Combine(fullPath, ownershipMarker);
            // Refuses reparse points on the folder or the marker and folders without the marker,
            // so a link cannot send the recursive delete somewhere else.
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0 ||
                !File.Exists(markerPath) ||
                (File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            // Retry briefly because Explorer or antivirus can transiently open
            // a just-written ISO-derived image.
            for (int attempt = 1; attempt <= 6 && Directory.Exists(fullPath); attempt++)
            {
                // Up to six tries with waits of 200, 400, 600, 800 and 1,000 ms, 3 seconds in all.
                // A failure on the sixth try is not caught here and falls through to the outer
                // catch, which returns false.
                try { Directory.Delete(fullPath, recursive: true); }
                catch when (attempt < 6) { Thread.Sleep(attempt * 200); }
            }

            if (Directory.Exists(fullPath))
                return false;

            // The shared parent is removed only once it is empty.
            DirectoryInfo? parent = Directory.GetParent(fullPath);
            // Checks the parent's name and emptiness before deleting it, so other staging folders
            // under the same parent are kept.
            if (parent is not null && string.Equals(parent.Name, "ValmeLix Installer Staging", StringComparison.OrdinalIgnoreCase) &&
                parent.GetFileSystemInfos().Length == 0)
            {
                parent.Delete();
            }

            return true;
        }
        catch
        {
            // Explorer, antivirus or an unfinished handle may briefly hold the
            // final image. Report failure.
            return false;
        }
    }

    /// <summary>
    /// Opens read-only with FileShare.Read, so other readers are allowed but writers are denied
    /// while the stream is open.
    /// </summary>
    private static FileStream OpenIso(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.RandomAccess | FileOptions.Asynchronous);

    /// <summary>
    /// Creates the staging folder and replaces its access list. The checks reject a parent or
    /// target that resolves through a reparse point.
    /// </summary>
    private static void CreatePrivateStagingDirectory(string destination)
    {
        DirectoryInfo? parent = Directory.GetParent(destination);
        if (parent is null)
            throw new IOException("The private installation-staging path has no parent directory.");

        Directory.CreateDirectory(parent.FullName);
        if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The private installation-staging parent unexpectedly resolves through a reparse point.");

        Directory.CreateDirectory(destination);
        DirectoryInfo info = new(destination);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The private installation-staging path unexpectedly resolves through a reparse point.");

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // identity.User is the current process user's SID; the variable name does not restrict it
        // to administrators.
        SecurityIdentifier adminSid = identity.User
            ?? throw new InvalidOperationException("Windows could not identify the administrator account for private installation staging.");
        SecurityIdentifier administratorsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
        SecurityIdentifier systemSid = new(WellKnownSidType.LocalSystemSid, null);
        InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        DirectorySecurity security = new();
        // Marks the ACL as protected and discards inherited rules, leaving only the three explicit
        // full-control entries, which child folders and files inherit.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(
            adminSid, FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            administratorsSid, FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            systemSid, FileSystemRights.FullControl, inheritance,
            PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Resets the stream position before every probe and every reader, because detection reads from
    /// the stream and moves its position.
    /// </summary>
    private static DiscFileSystem OpenFileSystem(Stream isoStream)
    {
        isoStream.Position = 0;
        if (UdfReader.Detect(isoStream))
        {
            isoStream.Position = 0;
            return new UdfReader(isoStream);
        }

        isoStream.Position = 0;
        try
        {
            // Falls back to ISO 9660. The two flags turn on Joliet names and hide ";1" version
            // suffixes, so paths such as \setup.exe resolve. Parse failures become one
            // InvalidDataException.
            return new CDReader(isoStream, true, true);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            throw new InvalidDataException("The selected file is not a readable UDF or ISO 9660 disc image.", ex);
        }
    }

    /// <summary>
    /// A single install.wim takes priority over install.esd, and either takes priority over a split
    /// set. A split set is used only if its first part, install.swm, is present.
    /// </summary>
    private static List<string> FindImageFiles(DiscFileSystem fileSystem)
    {
        foreach (string candidate in new[] { @"\sources\install.wim", @"\sources\install.esd" })
        {
            if (fileSystem.FileExists(candidate))
                return [candidate];
        }

        if (!fileSystem.FileExists(@"\sources\install.swm"))
            return [];

        // The regex drops names such as install1.swm or install02.swm. Sorting by part number puts
        // install10.swm after install9.swm rather than after install1.
        return fileSystem.GetFiles(@"\sources", "install*.swm", SearchOption.TopDirectoryOnly)
            .Where(path => RegexForSplitWim().IsMatch(Path.GetFileName(path)))
            .OrderBy(path => SplitWimPart(Path.GetFileName(path)))
            .ToList();
    }

    /// <summary>
    /// Turns a split-part name into its part number. Example: "install10.swm" has stem "install10",
    /// which parses as 10, and the bare stem "install" counts as 1.
    /// </summary>
    private static int SplitWimPart(string fileName)
    {
        string stem = Path.GetFileNameWithoutExtension(fileName);
        if (string.Equals(stem, "install", StringComparison.OrdinalIgnoreCase))
            return 1;

        // NumberStyles.None rejects signs and spaces. Anything unparseable sorts last with
        // int.MaxValue.
        return int.TryParse(
            stem["install".Length..],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int part)
                ? part
                : int.MaxValue;
    }

    /// <summary>
    /// Matches install.swm or installN.swm where N is 2 or more with no leading zero, ignoring
    /// case.
    /// </summary>
    private static Regex RegexForSplitWim() =>
        new(@"^install(?:[2-9]|[1-9]\d+)\.swm$|^install\.swm$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds one IsoImageInfo per IMAGE element and requires the indexes to be exactly 1..n.
    /// Missing optional fields fall back to defaults instead of failing.
    /// </summary>
    private static List<IsoImageInfo> ParseImages(string manifest)
    {
        using StringReader manifestReader = new(manifest);
        using XmlReader xml = XmlReader.Create(manifestReader, new XmlReaderSettings
        {
            // The manifest comes from an untrusted ISO: prohibit DTDs, resolve
            // nothing external and cap the document size.
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = BufferSize
        });
        XDocument document = XDocument.Load(xml, LoadOptions.None);

        // IMAGE elements are matched at any depth and regardless of case or namespace, then sorted
        // by index.
        List<IsoImageInfo> images = document.Descendants()
            .Where(element => string.Equals(element.Name.LocalName, "IMAGE", StringComparison.OrdinalIgnoreCase))
            .Select(image =>
            {
                string? attributeIndex = image.Attributes()
                    .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, "INDEX", StringComparison.OrdinalIgnoreCase))
                    ?.Value;
                // The INDEX attribute must be a plain positive integer; a missing, signed or zero
                // index throws.
                if (!int.TryParse(attributeIndex, NumberStyles.None, CultureInfo.InvariantCulture, out int index) || index < 1)
                    throw new InvalidDataException("The Windows image manifest contains a missing or invalid image index.");

                // The display name wins over the plain name; if both are missing, a generated
                // label such as "Windows image 3" is used.
                string name = ChildValue(image, "DISPLAYNAME")
                    ?? ChildValue(image, "NAME")
                    ?? $"Windows image {index}";
                XElement? windows = image.Elements()
                    .FirstOrDefault(element => string.Equals(element.Name.LocalName, "WINDOWS", StringComparison.OrdinalIgnoreCase));
                // A missing WINDOWS or VERSION element leaves architecture "Unknown architecture"
                // and version numbers 0.
                string architecture = NormalizeArchitecture(windows is null ? null : ChildValue(windows, "ARCH"));
                XElement? version = windows?.Elements()
                    .FirstOrDefault(element => string.Equals(element.Name.LocalName, "VERSION", StringComparison.OrdinalIgnoreCase));
                int major = ParseNonNegativeInt(version is null ? null : ChildValue(version, "MAJOR"));
                int minor = ParseNonNegativeInt(version is null ? null : ChildValue(version, "MINOR"));
                int build = ParseNonNegativeInt(version is null ? null : ChildValue(version, "BUILD"));
                // TOTALBYTES that is missing or invalid becomes 0 rather than failing.
                ulong expandedSize = ulong.TryParse(
                    ChildValue(image, "TOTALBYTES"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out ulong totalBytes) ? totalBytes : 0;

                return new IsoImageInfo
                {
                    ImageIndex = index,
                    ImageName = name,
                    Architecture = architecture,
                    ExpandedSizeBytes = expandedSize,
                    VersionMajor = major,
                    VersionMinor = minor,
                    Build = build
                };
            })
            .OrderBy(image => image.ImageIndex)
            .ToList();

        if (images.Select(image => image.ImageIndex).Distinct().Count() != images.Count)
            throw new InvalidDataException("The Windows image manifest contains duplicate image indexes.");

        // After sorting, position i must hold index i+1. Example: indexes 1, 2, 4 fail at position
        // 2, which expects 3.
        for (int i = 0; i < images.Count; i++)
        {
            if (images[i].ImageIndex != i + 1)
                throw new InvalidDataException("The Windows image manifest indexes are not a complete 1-based sequence.");
        }

        return images;
    }

    /// <summary>
    /// Returns the trimmed text of the first child with a matching local name, ignoring case, or
    /// null when there is none.
    /// </summary>
    private static string? ChildValue(XElement parent, string localName) =>
        parent.Elements()
            .FirstOrDefault(element => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))
            ?.Value
            ?.Trim();

    /// <summary>
    /// Invalid, negative or missing values all become 0.
    /// </summary>
    private static int ParseNonNegativeInt(string? value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) && parsed >= 0
            ? parsed
            : 0;

    /// <summary>
    /// Lower-cases the value, then maps text and numeric codes to display names. For example
    /// "AMD64" and "9" both give "x64", and blank gives "Unknown architecture". Unrecognised values
    /// pass through in lower case.
    /// </summary>
    private static string NormalizeArchitecture(string? architecture) =>
        architecture?.Trim().ToLowerInvariant() switch
        {
            "x86" or "0" => "x86",
            "arm" or "5" => "ARM",
            "ia64" or "6" => "IA64",
            "x64" or "amd64" or "9" => "x64",
            "arm64" or "12" => "ARM64",
            null or { Length: 0 } => "Unknown architecture",
            { } other => other
        };

    /// <summary>
    /// Defaults put the hash on the 10 to 100 band of ValidateAsync; ExtractImageFilesAsync passes
    /// 0 to 30.
    /// </summary>
    private static async Task<string> ComputeSha256Async(
        string path,
        IProgress<IsoInspectionProgress>? progress,
        CancellationToken cancellationToken,
        double progressStart = 10,
        double progressEnd = 100,
        string progressDetail = "Verifying the complete ISO file…")
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];
        long completed = 0;
        while (true)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
                break;
            hash.AppendData(buffer, 0, read);
            completed += read;

            // Maps bytes read linearly onto the given band. Example: with band 0 to 30 and half
            // the file read, progress is 15. A zero-length file counts as complete.
            double fraction = stream.Length <= 0 ? 1 : (double)completed / stream.Length;
            progress?.Report(new IsoInspectionProgress(
                progressDetail,
                progressStart + fraction * (progressEnd - progressStart)));
        }

        // Returns uppercase hex with no separators.
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
