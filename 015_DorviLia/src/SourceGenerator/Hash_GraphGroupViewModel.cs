/*
 * Copies a graph group view model's Id, Name, Description and Type strings into an immutable
 * value, turning nulls into empty strings; a null model leaves all four null.
 */
using DorviLia.Config.Library.Models.ViewModels;
using System;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_GraphGroupViewModel
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Description;
        /// <summary>
        /// Type is a free string here, not an enum, so any value is carried through.
        /// </summary>
        public readonly string Type;

        public Hash_GraphGroupViewModel(GraphGroupViewModel obj)
        {
            Id = default;
            Name = default;
            Description = default; 
            Type = default;
            if (obj == null)
                return;
            
                Id = obj.Id ?? string.Empty;
                Name = obj.Name ?? string.Empty;
                Description = obj.Description ?? string.Empty;
                Type = obj.Type ?? string.Empty;
        }
    }
}
