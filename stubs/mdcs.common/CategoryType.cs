// Stand-in for the maker's opswat.mdcs.common package, which no registry serves:
// only the members that Mddso.Common.Logging calls.
namespace opswat.mdcs.common;

public enum CategoryType
{
    UserActivityCategory
}
