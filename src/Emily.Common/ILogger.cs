namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// A logger that formats its message with its arguments
    /// </summary>
    public interface ILogger
    {
        void Debug(string aFormat, params object[] aArgs);
    }
}
