using System.Runtime.InteropServices;

namespace MelnoRia.AddIn.Common
{
    // The connect classes Office creates by ProgId, one per host; all behaviour is in
    // AddInConnectBase. HostKind is compared case-sensitively, so it stays lower case.

    [ComVisible(true)]
    [ProgId("MelnoRia.WordAddIn")]
    [Guid("36A5C1C9-44D0-4BF3-B516-66A4C610925B")]
    public sealed class WordConnect : AddInConnectBase
    {
        protected override string HostKind => "word";
    }

    [ComVisible(true)]
    [ProgId("MelnoRia.ExcelAddIn")]
    [Guid("0ACC9A81-668E-460D-BD25-8C4D23CC76E2")]
    public sealed class ExcelConnect : AddInConnectBase
    {
        protected override string HostKind => "excel";
    }

    [ComVisible(true)]
    [ProgId("MelnoRia.PowerPointAddIn")]
    [Guid("6B8A134C-AA4D-4E19-8AE9-E239623CDF03")]
    public sealed class PowerPointConnect : AddInConnectBase
    {
        protected override string HostKind => "powerpoint";
    }

    [ComVisible(true)]
    [ProgId("MelnoRia.OutlookAddIn")]
    [Guid("39255AE5-69A5-4B24-9695-EA6196BCDE4E")]
    public sealed class OutlookConnect : AddInConnectBase
    {
        protected override string HostKind => "outlook";
    }
}
