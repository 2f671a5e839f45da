/*
 * The program's version, as the user dictionary's download names it in its user agent.
 */
namespace Dadeum;

static class About
{
    internal static string Version => typeof(About).Assembly.GetName().Version.ToString(3);
}
