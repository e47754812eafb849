namespace MelnoRia.AddIn.Common
{
    public static partial class InProcessOffice
    {
    }
}
