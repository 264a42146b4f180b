/*
 * Plain data record describing one photo layout: its identity and type, flags for gluing, mixing
 * and cutting, a size mode, and two lists of size strings.
 */
using System.Collections.Generic;

namespace RALNERA {
    public class LayoutData {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public string Type { get; set; }
        public bool CanGlue { get; set; }
        public bool IsGlueForced { get; set; }
        public bool IsMixed { get; set; }
        public bool IsCut { get; set; }
        public string SizeMode { get; set; }
        public List<string> DefaultSizes { get; set; }
        public List<string> FixedSizes { get; set; }
    }
}
