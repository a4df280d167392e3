/*
 * Outcome of a match check. Invalid is zero and so is the default.
 */
namespace Evritra.Server.Honolulu.Common
{
    public enum MatchResult
    {
        Invalid = 0,
		Inapplicable,
        Applicable,
		CompleteApplicable,
    }
}
