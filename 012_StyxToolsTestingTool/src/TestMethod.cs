/*
 * Declares an empty class that has no fields or methods.
 */
namespace Styx.Tools.TestingTool
{
    class TestMethod
    {
    }
}
