/*
 * Parses an integer from a code after dropping its first and last characters.
 */
namespace Get.Front.Plugin.CoffeeMachine
{
    public static class Helpers
    {
        public static int ConvertPluToCode(string plu)
        {
            // For example, "A123B" yields 123; fewer than three characters throws.
            return int.Parse(plu.Substring(1, plu.Length - 2));
        }
    }
}
