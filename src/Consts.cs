namespace Get.Front.Plugin.CoffeeMachine
{
    public static class Consts
    {
        /// <summary>
        /// The key of the stored sync time, seeded by InitDb.
        /// </summary>
        public const string LastUpdateKey = "last_update";
    }
}
