using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Serilog;

namespace CommonClasses.ClassesExtension;

public static class EnumExtensions
{
    /// <summary>
    /// Returns the underlying numeric value, or -1 if it does not fit in an Int32. The -1 can be
    /// confused with a real member whose value is -1.
    /// </summary>
    public static int Code(this Enum value)
    {
        try
        {
            return Convert.ToInt32(value);
        }
        catch (Exception e)
        {
            Log.Fatal(e.Message);
        }

        return -1;
    }
    
    /// <summary>
    ///     Retrieves the description of an enum value from the DescriptionAttribute.
    /// </summary>
    /// <returns>The description of the enum value or its name if the attribute is missing.</returns>
    public static string GetDescription(this Enum value)
    {
        // A value with no named field, such as a combined flags value or an undefined number,
        // gives a null field and throws here.
        var field = value.GetType().GetField(value.ToString());
        var attribute = field.GetCustomAttribute<DescriptionAttribute>();
        return attribute == null ? value.ToString() : attribute.Description;
    }
    
}
