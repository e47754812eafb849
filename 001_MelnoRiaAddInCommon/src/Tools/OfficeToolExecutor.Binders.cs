namespace MelnoRia.AddIn.Common.Tools;

public static partial class OfficeToolExecutor
{
}
