/*
 * Turns the text of a named attribute or child element into a value of the same runtime type as a
 * given default, and returns that default when the node is absent or its text does not convert.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace FrameworkLibrary.Components
{
    /// <summary>
    /// Reads attributes and child elements of an XElement as the type of a default value.
    /// </summary>
    public static class XElementExtensions
    {
        public static object ParseAttribute(this XElement element, string name, object defaultValue)
        {
            XAttribute attribute = element.Attribute(name);

            if (attribute == null)
                return defaultValue;

            return Parse(attribute.Value, defaultValue);
        }

        public static object ParseElement(this XElement element, string name, object defaultValue)
        {
            XElement child = element.Element(name);

            if (child == null)
                return defaultValue;

            return Parse(child.Value, defaultValue);
        }

        private static object Parse(string text, object defaultValue)
        {
            // A null default gives no type to convert to, and a string default needs no
            // conversion, so in both cases the raw text is returned.
            if (defaultValue == null || defaultValue is string)
                return text;

            try
            {
                // Invariant culture, so "0.5" reads the same on every locale. For example, default
                // 3 and text "7" give a boxed int 7, which the caller can unbox with an (int)
                // cast.
                return Convert.ChangeType(text, defaultValue.GetType(), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return defaultValue;
            }
            catch (OverflowException)
            {
                return defaultValue;
            }
        }
    }
}
