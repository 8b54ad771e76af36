namespace Ralvelix.RenraTec
{
    internal static class Constants
    {
        /// <summary>
        /// What Constant.getConstantData returns for an unknown group.
        /// </summary>
        public const string EMPTY_STRING = "";
    }
}
