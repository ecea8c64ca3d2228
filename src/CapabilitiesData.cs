/*
 * Plain data classes read from and written to capabilities.json. One scan record holds the Office
 * version, the scan time and three lists of named integer constants. Each entry keeps the
 * constant's full name, its value and a shorter friendly name, such as 5pointStar for
 * msoShape5pointStar. Animation and formatting entries also carry a category, such as Entrance or
 * TextAlignment.
 */
using System;
using System.Collections.Generic;

namespace CodedSlide
{
    /// <summary>
    /// What a capability scan found, as cached in capabilities.json.
    /// </summary>
    public class CapabilitiesData
    {
        /// <summary>
        /// A cache whose version differs from the running application's is scanned again rather
        /// than reused.
        /// </summary>
        public string OfficeVersion { get; set; }
        public DateTime ScanDate { get; set; }
        /// <summary>
        /// The lists start empty rather than null, so a new record can be filled with Add at once.
        /// </summary>
        public List<ShapeCapability> Shapes { get; set; } = new List<ShapeCapability>();
        public List<AnimationCapability> Animations { get; set; } = new List<AnimationCapability>();
        public List<FormattingCapability> FormattingConstants { get; set; } = new List<FormattingCapability>();
    }

    public class ShapeCapability
    {
        public string Name { get; set; }
        public int Value { get; set; }
        public string FriendlyName { get; set; }

        /// <summary>
        /// These classes have no parameterless constructor, so Json.NET builds entries through this
        /// constructor, matching its parameters to the JSON property names.
        /// </summary>
        public ShapeCapability(string name, int value, string friendlyName)
        {
            Name = name;
            Value = value;
            FriendlyName = friendlyName;
        }
    }

    public class AnimationCapability
    {
        public string Name { get; set; }
        public int Value { get; set; }
        public string FriendlyName { get; set; }
        public string Category { get; set; }

        public AnimationCapability(string name, int value, string friendlyName, string category)
        {
            Name = name;
            Value = value;
            FriendlyName = friendlyName;
            Category = category;
        }
    }

    public class FormattingCapability
    {
        public string Name { get; set; }
        public int Value { get; set; }
        public string FriendlyName { get; set; }
        public string Category { get; set; }

        public FormattingCapability(string name, int value, string friendlyName, string category)
        {
            Name = name;
            Value = value;
            FriendlyName = friendlyName;
            Category = category;
        }
    }
}
