/*
 * Declares an empty generic class limited to reference types, with only a parameterless
 * constructor, and an attribute holding two strings set at construction.
 */
using Microsoft.Extensions.Logging;
using System;

namespace DorviLia.ConferenceControl.DB.Models
{
    public class IDBobjectRepository<T> where T : class
    {
        public IDBobjectRepository() { }
    }

    public class DBOperationAttribute : Attribute
    {
        public string Action { get; set; }
        public string Id { get; set; }

        public DBOperationAttribute(string action, string id)
        {
            Action = action;
            Id = id;
        }
    }
}
