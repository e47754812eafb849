namespace MelnoRia.AddIn.Common.Outlook
{
    internal static class HtmlMail
    {
    }
}
