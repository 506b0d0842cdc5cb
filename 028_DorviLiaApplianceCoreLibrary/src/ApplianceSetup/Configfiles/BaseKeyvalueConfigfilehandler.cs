using System.Globalization;
using System.Reflection;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles.FileStructures;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;

/// <summary>
/// Base-class containing all common logic for reading/writing DorviLia key=value-based configfiles
/// </summary>
public class BaseKeyvalueConfigfilehandler
{
    /// <summary>
    /// Filled in Init with every public property of the parent, found by reflection. Each one
    /// becomes a key, so adding a public property to a subclass adds a line to the file.
    /// </summary>
    private List<PropertyInfo> _properties;
    private string _fileStructureDefinition;
    private string _actualConfigfilePath;
    private string _actualConfigfileFilenameWithPath;
    private bool _initHasBeenCalled;
    private object _parent;
    private Type _parenttType;
    private bool _allowSaving;
    private CasingOfKeysInFileEnum _casingOfKeys;
    private bool _oneSpaceAroundEqualcharacterFileWhenWriting;
    /// <summary>
    /// Default culture for parsing and formatting, so number and date text does not depend on the
    /// machine's culture setting.
    /// </summary>
    private readonly static CultureInfo _defaultculture = new CultureInfo("en-US");
    private CultureInfo _culture2Use;
    /// <summary>
    /// Set each time the file text is read from disk, including the read done by the comparison in
    /// FileSaveIfChanged. Stays null until the first read.
    /// </summary>
    protected DateTime? LastLoaded = null;

    public string FullpathConfigfile()
    {
        return _actualConfigfileFilenameWithPath;
    }

    protected BaseKeyvalueConfigfilehandler(
        string nameOfEmbeddedStructurefile = null,
        string preloadedStructurefile = null,
        bool allowSaving = false,
        CasingOfKeysInFileEnum casingOfKeysInTheFileWhenWriting = CasingOfKeysInFileEnum.SameAsProperties,
        bool oneSpaceAroundEqualcharacterFileWhenWriting = false,
        CultureInfo parsingCulture = null,
        IRawFileAndDirectoryHandler overriddenRawFileHandler = null)
    {
        RawFilehandler = overriddenRawFileHandler;
        _culture2Use = parsingCulture ?? _defaultculture;
        _allowSaving = allowSaving;
        _casingOfKeys = casingOfKeysInTheFileWhenWriting;
        _oneSpaceAroundEqualcharacterFileWhenWriting = oneSpaceAroundEqualcharacterFileWhenWriting;

        //Enforce structure/format definition by pre-loaded text
        if (!string.IsNullOrWhiteSpace(preloadedStructurefile))
        {
            // Preloaded text takes precedence over the embedded name. When both are blank there is
            // no template, and GetAsText writes plain key=value lines.
            _fileStructureDefinition = preloadedStructurefile;
        }
        //Enforce structure/format definition using an embedded file
        else if (!string.IsNullOrWhiteSpace(nameOfEmbeddedStructurefile))
        {
            // Throws during construction when no embedded resource name ends with the given name.
            _fileStructureDefinition = ReadStructurefileIfIsEmbedded(nameOfEmbeddedStructurefile);
        }

        if (RawFilehandler == null)
        {
            RawFilehandler = new RawFileAndDirectoryHandlerRaw();
        }
    }

    /// <summary>
    /// Must run before any load, save or text method. parent must be non-null, and its public
    /// properties are the keys. A missing file is only written when saving is allowed.
    /// </summary>
    protected void Init(string fullpathActualConfigfile, object parent, bool autoLoadOrCreateIfMissing = false)
    {
        _parent = parent;
        _parenttType = parent.GetType();
        _properties = _parenttType.GetProperties().ToList();

        // Checked after the properties are captured. A blank path throws and leaves the instance
        // uninitialised.
        if (string.IsNullOrWhiteSpace(fullpathActualConfigfile))
        {
            throw new Exception("Message to developer, you are holding it wrong! The filename for the config file must be sent to the constructor. Also remember to call Init() after the constructor!");
        }
        _actualConfigfileFilenameWithPath = fullpathActualConfigfile;
        _actualConfigfilePath = Path.GetDirectoryName(_actualConfigfileFilenameWithPath);

        _initHasBeenCalled = true;

        //If autoLoadOrCreateIfMissing, then:
        // - AllowSaving: load file if it exists. Otherwise an empty file is saved.
        // - Otherwise: load file if it exists. Otherwise the file will be emptyish.
        if (autoLoadOrCreateIfMissing)
        {
            if (_allowSaving)
            {
                // The missing file is saved from the current property values, so values set before
                // Init end up on disk.
                FileLoad(createEmptyIfMissing: true);
            }
            else
            {
                FileLoad(createEmptyIfMissing: false);
            }
        }
    }

    private void ValidateThatInitHasBeenCalled()
    {
        if (!_initHasBeenCalled)
        {
            throw new Exception("Init-method has not been called! Configfile:" + _actualConfigfileFilenameWithPath + ".");
        }
    }

    /// <summary>
    /// Gets the contents of current properties - as if they were loaded from file. Use FileSave() to save it
    /// </summary>
    /// <returns>config file</returns>
    public string GetAsText()
    {
        ValidateThatInitHasBeenCalled();
        if (!string.IsNullOrWhiteSpace(_fileStructureDefinition))
        {
            return GetAsText_basedOnPredefinedStructure();
        }
        return GetAsText_justKeyvalues();
    }

    private string GetAsText_basedOnPredefinedStructure()
    {
        string text = _fileStructureDefinition;
        foreach (PropertyInfo prop in _properties)
        {
            var key = GetKeyForProperty(prop);
            // Convert.ToString turns null into an empty string, so a null property is written as
            // "Key=".
            string value = Convert.ToString(prop.GetValue(_parent), _culture2Use);

            // Each "[Key]" placeholder in the template becomes a key=value line, for example
            // "[DBPORT]" becomes "DBPORT=5432". A property without a placeholder is not written,
            // and the rest of the template text is kept.
            text = TextHelper.CaseInsensitiveReplace(text, "[" + key + "]", GetKeyvalueAsString(key, value), StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }

    public string GetAsText_justKeyvalues()
    {
        string text = string.Empty;
        foreach (PropertyInfo prop in _properties)
        {
            var key = GetKeyForProperty(prop);
            string value = Convert.ToString(prop.GetValue(_parent), _culture2Use);

            // Each line ends with Environment.NewLine, so the text differs between Windows and
            // Linux. This matters for the exact comparison in FileSaveIfChanged.
            text += GetKeyvalueAsString(key, value) + Environment.NewLine;
        }

        return text;
    }

    private string GetKeyvalueAsString(string key, string value)
    {
        if (_oneSpaceAroundEqualcharacterFileWhenWriting)
        {
            return $"{key} = {value}";
        }
        else
        {
            return $"{key}={value}";
        }
    }

    /// <summary>
    /// ToUpper and ToLower use the current thread culture, not the parsing culture.
    /// </summary>
    private string GetKeyForProperty(PropertyInfo p)
    {
        switch (_casingOfKeys)
        {
            case CasingOfKeysInFileEnum.SameAsProperties:
                return p.Name;
            case CasingOfKeysInFileEnum.Uppercase:
                return p.Name.ToUpper();
            case CasingOfKeysInFileEnum.Lowercase:
                return p.Name.ToLower();
            default:
                return p.Name;
        }
    }

    protected IRawFileAndDirectoryHandler RawFilehandler { get; private set; }

    public void FileLoad(bool createEmptyIfMissing = false)
    {
        ValidateThatInitHasBeenCalled();
        //If file exists -> load from file
        if (FileExists())
        {
            var content = FileLoad_raw();
            SetFromContent(content);
        }
        //else -> save an empty file
        else
        {
            // Without createEmptyIfMissing a missing file stays missing. The properties keep their
            // current values either way.
            if (createEmptyIfMissing)
            {
                FileSave();
            }
        }
    }

    /// <summary>
    /// Loads content into the configfilehandler
    /// </summary>
    /// <param name="content"></param>
    public void SetFromContent(string content)
    {
        try
        {
            // Only keys present in the content are assigned. A property with no line keeps its
            // current value.
            var keyvalues = GetKeyvaluesFromContent(content);

            foreach (PropertyInfo p in _properties)
            {
                // Parsed keys are already uppercased, so matching ignores the casing used when
                // writing: "dbport", "DbPort" and "DBPORT" all fill DBPORT. With duplicate keys
                // the first line wins.
                var match = keyvalues.Where(kv => kv.Key == p.Name.ToUpper()).FirstOrDefault();
                // A default KeyValuePair has a null Key, which means the content has no line for
                // this property.
                if (match.Key != null)
                {
                    var targetType = p.PropertyType;
                    if (targetType == typeof(string))
                    {
                        p.SetValue(_parent, match.Value);
                    }
                    else
                    {
                        //Is it a enum?
                        if (p.PropertyType.IsEnum)
                        {
                            try
                            {
                                // Enum names match case-insensitively.
                                var ezz = Enum.Parse(p.PropertyType, match.Value, true);
                                p.SetValue(_parent, ezz);
                            }
                            catch (Exception)
                            {
                                p.SetValue(_parent, null);
                            }
                        }
                        else
                        {
                            //Is is nullable?
                            var underlyingNullableType = Nullable.GetUnderlyingType(targetType);
                            var isNullableType = underlyingNullableType is not null;
                            if (isNullableType)
                            {
                                targetType = underlyingNullableType;
                            }

                            //Is it some other simple-type?
                            if (typeof(IConvertible).IsAssignableFrom(targetType))
                            {
                                // An empty or missing value clears a nullable property.
                                if (isNullableType && string.IsNullOrEmpty(match.Value))
                                {
                                    p.SetValue(_parent, null);
                                }
                                else if (string.IsNullOrEmpty(match.Value))
                                {
                                    p.SetValue(_parent, Convert.ChangeType(match.Value, targetType));
                                }
                                else if (targetType == typeof(DateTime) || targetType == typeof(DateTime?))
                                {
                                    // Text without an offset is taken as UTC, and the result is
                                    // returned as UTC.
                                    p.SetValue(_parent, DateTime.Parse(match.Value, _culture2Use, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal));
                                }
                                else if (targetType == typeof(double) || targetType == typeof(double?))
                                {
                                    p.SetValue(_parent, double.Parse(match.Value, _culture2Use));
                                }
                                else if (targetType == typeof(float) || targetType == typeof(float?))
                                {
                                    p.SetValue(_parent, float.Parse(match.Value, _culture2Use));
                                }
                                else if (targetType == typeof(int) || targetType == typeof(float?))
                                {
                                    p.SetValue(_parent, int.Parse(match.Value, _culture2Use));
                                }
                                else
                                {
                                    p.SetValue(_parent, Convert.ChangeType(match.Value, targetType));
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Attaches the raw file text to the exception and rethrows it with the original stack
            // trace.
            ex.AddData_withUniqueKey("FILE_CONTENT", content);
            throw;
        }
    }

    /// <summary>
    /// Gets the contents of current properties - as if they were loaded from file.
    /// </summary>
    /// <returns>config file</returns>
    public List<KeyValuePair<string, string>> GetAsKeyvalues()
    {
        ValidateThatInitHasBeenCalled();
        var keyvalues = new List<KeyValuePair<string, string>>();
        foreach (PropertyInfo prop in _properties)
        {
            var key = GetKeyForProperty(prop);
            string value = Convert.ToString(prop.GetValue(_parent), _culture2Use);

            keyvalues.Add(new KeyValuePair<string, string>(key, value));
        }

        return keyvalues;
    }

    private List<KeyValuePair<string, string>> GetKeyvaluesFromContent(string content)
    {
        // Lines are split on CRLF, CR or LF. Blank lines, lines starting with '#' and lines with
        // no '=' after the first character are dropped. Each line is split at the first '=', so a
        // value may itself contain '='.
        var retval = new List<KeyValuePair<string, string>>();
        if (!string.IsNullOrWhiteSpace(content))
        {
            var lines = content
                .Split(["\r\n", "\r", "\n"], StringSplitOptions.None)
                .ToList();

            var filterLines = lines
                .Where(l => !string.IsNullOrWhiteSpace(l) &&
                            !l.StartsWith('#') &&
                            l.IndexOf('=') > 0)
                .ToList();

            foreach (var pair in filterLines)
            {
                int idx = pair.IndexOf('=');
                // Example: " DbPort = 5432 " gives key "DBPORT" and value "5432", while "Name="
                // gives value null.
                var key = pair.Substring(0, idx).Trim().ToUpper();
                //If the line contains more than the key
                if (pair.Length > idx)
                {
                    var value = pair.Substring(idx + 1).Trim();
                    if (value.Length > 0)
                    {
                        retval.Add(new KeyValuePair<string, string>(key, value));
                    }
                    else
                    {
                        retval.Add(new KeyValuePair<string, string>(key, null));
                    }
                }
                //Else only a key without a value (= is the last character)
                else
                {
                    retval.Add(new KeyValuePair<string, string>(key, null));
                }
            }
        }

        return retval;
    }

    /// <summary>
    /// Always saves the contents in this current instance (in this code) to the file of this instance even if it has not been changes in this instance
    /// 
    /// NOTICE: this will overwrite the file!
    /// </summary>
    /// <param name="withLock"></param>
    public void FileSave(bool withLock = false)
    {
        ValidateThatInitHasBeenCalled();
        // Read-only handlers throw here instead of writing.
        if (!_allowSaving)
        {
            throw new Exception($"{_parenttType} failed when trying to save the config file '{_actualConfigfileFilenameWithPath}'. This specific file is configured in the code to never be overwritten by VELDELOR-code (AllowSaving=false). Some developer should fix their code!");
        }

        //Create the directory if it doesn't exist - to secure that writing the file don't fail
        if (!RawFilehandler.DirectoryExists(_actualConfigfilePath))
        {
            RawFilehandler.DirectoryCreate(_actualConfigfilePath);
        }

        //raw save
        var content = GetAsText();
        if (withLock)
        {
            RawFilehandler.FileWriteAllTextWithLock(_actualConfigfileFilenameWithPath, content);
        }
        else
        {
            RawFilehandler.FileWriteAllText(_actualConfigfileFilenameWithPath, content);
        }
    }

    /// <summary>
    /// Save changes to this configfile-object IF it has changed - if it has not changed then do nothing.
    /// </summary>
    /// <returns>true if changes have been saved</returns>
    public bool FileSaveIfChanged(bool withLock = false)
    {
        // This is an exact ordinal match of the generated text against the file. Any difference in
        // whitespace, order or comments triggers a full rewrite.
        if (FileOnDiskIsSameAsPropertiesinmemory() == false)
        {
            FileSave(withLock);
            return true;
        }
        else
        {
            return false;
        }
    }

    private bool FileExists()
    {
        ValidateThatInitHasBeenCalled();
        return RawFilehandler.FileExists(_actualConfigfileFilenameWithPath);
    }

    private bool FileOnDiskIsSameAsPropertiesinmemory()
    {
        ValidateThatInitHasBeenCalled();

        //raw save to string
        var inmemory = GetAsText();

        var filecontent = FileLoad_raw();

        return string.Equals(inmemory, filecontent);
    }

    private string FileLoad_raw()
    {
        var content = RawFilehandler.FileReadAllText(_actualConfigfileFilenameWithPath);
        LastLoaded = DateTime.UtcNow;
        return content;
    }

    public int TotalAvailableNumberOfKeyvalues()
    {
        // Zero until Init has captured the properties.
        if (_properties == null)
        {
            return 0;
        }
        return _properties.Count;
    }

    /// <summary>
    /// Read a embedded file with the given filename. Only the filename is taken into account not the embeddedded namespace before it.
    /// 
    /// Throws if a non-empty file with the filename has not been found.
    /// 
    /// This allows files embedded in the resources to be replaced just by replacing the embed-file. This way
    /// defalt-files can be replaced when installing a new version of the code.
    /// 
    /// One shouldn't put multiple files embedded in the resources, since only the first will be used (and I am not sure that reveiling embedded files to the filesystem is
    /// deterministic determinstic (= you can be sure it goes to the same physical filename from time-to-time)), because pattern-matching could also be on the rest of the embedded filename.
    /// </summary>
    /// <param name="filename"></param>
    /// <returns></returns>
    private string ReadStructurefileIfIsEmbedded(string filename)
    {
        // Searches the assembly holding this base class, not a subclass's assembly, and takes the
        // first resource name that ends with the given name.
        var resource = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(f => f.EndsWith(filename))
            .FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(resource))
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
        else
        {
            throw new Exception("The file with the structure/format '" + filename + "' does not exist. Is the file not added as an embedded resource?");
        }
    }

    /// <summary>
    /// When the configfile is written, then should attribute names (casing) be as the attributes in the code?
    /// </summary>
    public enum CasingOfKeysInFileEnum
    {
        /// <summary>
        /// The configfile will be written with attribute names as the attributes in the code - not being lowercase or uppercase
        /// </summary>
        SameAsProperties,
        /// <summary>
        /// The configfile will be written with attribute names in uppercase
        /// </summary>
        Uppercase,
        /// <summary>
        /// The configfile will be written with attribute names in lowercase
        /// </summary>
        Lowercase
    }
}
