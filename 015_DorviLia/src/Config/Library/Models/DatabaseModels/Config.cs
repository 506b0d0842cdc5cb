/*
 * Holds one configurable field: its label, type, order, value, validation regex, select options,
 * help text and default, along with update and freshness times.
 */
using System;

namespace DorviLia.Config.Library.Models.DatabaseModels
{
    public class Config
    {
        public int ConfigId { get; set; }
        public string? Label { get; set; }
        public string? Type { get; set; }
        public int OrderIndex { get; set; }
        public string? Value { get; set; }
        public bool Required { get; set; }
        public string? RegexValidation { get; set; }
        public string? SelectOptions { get; set; }
        public string? HelpText { get; set; }
        public string? DefaultValue { get; set; }
        public DateTime LastUpdated { get; set; } 
        public DateTime DataFreshness { get; set; }
        /// <summary>
        /// False for a null value, an empty value, or a value of exactly two double-quote
        /// characters, so a JSON empty string counts as unset.
        /// </summary>
        public bool HasValue => !string.IsNullOrEmpty(Value) && Value != "\"\"";
    }
}
