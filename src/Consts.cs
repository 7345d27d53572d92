namespace Get.Front.Plugin.CoffeeMachine
{
    public static class Consts
    {
        /// <summary>
        /// Must equal the key that InitDb seeds, or reads return null and updates change nothing.
        /// </summary>
        public const string LastUpdateKey = "last_update";
    }
}
