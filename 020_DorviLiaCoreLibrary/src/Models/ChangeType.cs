/*
 * Change kinds; New and Add alias Create, and Deleted aliases Delete.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Core.Library.Models
{
    public enum ChangeType
    {
        None = 0,
        Create = 1,
        Update = 2,
        Delete = 3,
        New = Create,
        Add = Create,
        Deleted = Delete
    }
}
