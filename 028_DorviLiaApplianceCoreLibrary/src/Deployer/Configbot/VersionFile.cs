/*
 * Reads the container version from a file at the filesystem root and exposes it as one lazily
 * loaded, process-wide VersionFile. The first access to CurrentPatchVersion calls Load, which
 * parses the file's first line as major.minor.patch with an optional underscore variant. When the
 * file is absent, Load falls back to 3.0.0 with IsVersionFileFound false. SetOverride replaces the
 * cached instance, so later reads see the override.
 */
using System;
using System.IO;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot;

public class VersionFile
{
    private static readonly string _fileName = "container_version";

    /// <summary>
    /// Shared cache, filled on the first access to CurrentPatchVersion or by SetOverride.
    /// </summary>
    private static VersionFile? _versionFile;

    public int Major;

    public int Minor;

    public int Patch;

    public string FullVersionString = "0.0.0";

    public string Variant = "";

    public bool IsVersionFileFound;

    public static VersionFile CurrentPatchVersion
    {
        get
        {
            if (_versionFile == null)
            {
                _versionFile = Load();
            }

            return _versionFile;
        }
    }

    /// <summary>
    /// Replace cached version metadata. Only do this for testing purposes!
    /// </summary>
    public static void SetOverride(int major, int minor, int patch)
    {
        // The override leaves Variant empty and IsVersionFileFound false.
        _versionFile = new VersionFile
        {
            Major = major,
            Minor = minor,
            Patch = patch,
            FullVersionString = $"{major}.{minor}.{patch}"
        };
    }

    private string Validate(string attribute)
    {
        // Whitespace-only text counts as empty here, so a blank first line makes Load throw.
        if (string.IsNullOrEmpty(attribute) || string.IsNullOrWhiteSpace(attribute))
        {
            throw new Exception("Empty or None attribute in skysystemid file");
        }

        return attribute;
    }

    private static string FileNameWithPath()
    {
        // Resolves to /container_version.
        return Path.Combine("/", _fileName);
    }

    private static VersionFile Load()
    {
        if (File.Exists(FileNameWithPath()))
        {
            try
            {
                var versionFile = new VersionFile();
                // Only the first line is parsed, and any later lines are ignored.
                string[] lines = File.ReadAllText(FileNameWithPath()).Split('\n');
                string[] parts = versionFile.Validate(lines[0]).Trim().Split('.');
                // Parts after the third are ignored, and missing parts keep 0. For example, "4.2"
                // gives 4.2.0.
                for (int i = 0; i < parts.Length; i++)
                {
                    switch (i)
                    {
                        case 0:
                            versionFile.Major = int.Parse(parts[i]);
                            break;
                        case 1:
                            versionFile.Minor = int.Parse(parts[i]);
                            break;
                        case 2:
                            {
                                // A patch such as "7_beta" gives Patch 7 and Variant "beta". With
                                // more underscores only the second piece is kept, so "7_a_b" gives
                                // Variant "a".
                                string[] patchSubparts = parts[i].Trim().Split('_');
                                if (patchSubparts.Length > 1)
                                {
                                    versionFile.Patch = int.Parse(patchSubparts[0]);
                                    versionFile.Variant = patchSubparts[1];
                                }
                                else
                                {
                                    versionFile.Patch = int.Parse(parts[i]);
                                }

                                break;
                            }
                    }
                }

                versionFile.FullVersionString = versionFile.GenerateFullVersionString();
                versionFile.IsVersionFileFound = true;
                return versionFile;
            }
            catch (Exception ex)
            {
                // Any parse failure, such as a non-numeric part, is rethrown as a plain Exception
                // carrying the path and the inner exception text.
                throw new Exception($"Problem when parsing {FileNameWithPath()}, exception: {ex}");
            }
        }

        // A missing file is not an error. The process carries on with the 3.0.0 default.
        Console.WriteLine("Can not find " + FileNameWithPath() + ", bootstrapping to version 3");
        return new VersionFile
        {
            FullVersionString = "3.0.0",
            Major = 3,
            Minor = 0,
            Patch = 0,
            Variant = "",
            IsVersionFileFound = false
        };
    }

    private string GenerateFullVersionString()
    {
        // The variant is appended after an underscore only when present, matching the input
        // format.
        if (!string.IsNullOrEmpty(Variant))
        {
            return $"{Major}.{Minor}.{Patch}_{Variant}";
        }

        return $"{Major}.{Minor}.{Patch}";
    }
}
