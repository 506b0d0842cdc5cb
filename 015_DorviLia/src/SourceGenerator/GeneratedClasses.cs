#pragma warning disable CS8618
using System.ComponentModel.DataAnnotations;

namespace DorviLia.SourceGenerator;

// The attributes are necessary to generate the correct hash values and to ignore irrelevant properties
[AttributeUsage(AttributeTargets.Property)]
internal class SelectiveHashIgnoreAttribute : Attribute
{
}

/// <summary>
/// AttributeUsage limits this marker to properties, so the compiler rejects it on fields, classes
/// or methods.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
internal class SelectiveHashOrderByAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Property)]
internal class SelectiveHashIgnoreClassIfFalseAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
internal class SelectiveHashClassAttribute : Attribute
{
}
