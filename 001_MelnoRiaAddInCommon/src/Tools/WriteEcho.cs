namespace MelnoRia.AddIn.Common.Tools
{
    internal static class WriteEcho
    {
        internal sealed class Effect
        {
            public Effect(string quote, string before, string after, bool clearDirect = false)
            {
            }
        }
    }
}
