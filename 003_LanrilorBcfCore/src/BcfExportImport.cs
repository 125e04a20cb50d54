/*
 * Defines report grouping modes and whether a topic's context is 2D or 3D.
 */
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    public enum LanrilorReportGrouping
    {
        None,
        Level,
        Lot,
        Company
    }

    public enum LanrilorTopicContextKind
    {
        ThreeDimensional,
        TwoDimensional
    }
}
