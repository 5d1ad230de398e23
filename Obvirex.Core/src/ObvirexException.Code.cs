namespace Obvirex.Core;

public sealed partial class ObvirexException
{
    /// <summary>
    /// The user-facing message comes from MessageFor(code), while Code keeps the raw code.
    /// </summary>
    public ObvirexException(string code) : base(MessageFor(code)) => Code = code;
}
