/*
 * Two assembly-level attributes: one holds a build timestamp parsed from text, the other a build
 * version string.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
public class BuildTimeAttribute : Attribute
{
    public DateTime BuildDateTime { get; }

    public BuildTimeAttribute(string buildDateTime)
    {
        // Only exact dd.MM.yyyy HH:mm:ss text in the invariant culture is accepted. Any other form
        // throws ArgumentException when the attribute is constructed.
        if (DateTime.TryParseExact(buildDateTime, "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
            BuildDateTime = d;
        else
            throw new ArgumentException("Invalid date format.");
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public class BuildVersionAttribute : Attribute
{
    public string BuildVersion { get; }

    public BuildVersionAttribute(string version)
    {
        BuildVersion = version;
    }
}
