using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Ralvovel.Tests
{
    // The CRM stand-in's data file of the tests.
    internal static class Crm
    {
        internal static readonly string File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crmdata.xml");

        internal static void Reset()
        {
            System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crmdata.test.xml"), File, true);
        }

        internal static IEnumerable<XElement> Records(string entity)
        {
            return XElement.Load(File).Elements(entity);
        }

        // The record of that entity whose attribute holds that value, GUIDs in any case.
        internal static XElement Record(string entity, string attribute, string value)
        {
            return Records(entity).Single(r => string.Equals((string)r.Element(attribute), value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
