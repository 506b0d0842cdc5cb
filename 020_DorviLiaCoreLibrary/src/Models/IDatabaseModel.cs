namespace DorviLia.Core.Models;

/// <summary>
/// Marks a model whose properties are the columns of a database table.
/// </summary>
public interface IDatabaseModel
{
}

/// <summary>
/// The column a property is stored in, where it differs from the property's name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PsqlColumnNameAttribute : Attribute
{
    public PsqlColumnNameAttribute(string columnName)
    {
        ColumnName = columnName;
    }

    public string ColumnName { get; }
}
