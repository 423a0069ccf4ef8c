namespace MinoFen.Enums
{
    public static class Commands
    {
        /// <summary>
        /// What a TalviZasCommand runs on its TalviZasViewModel.
        /// </summary>
        public enum PanicButtons
        {
            MouseEnter,
            MouseLeave,
            Loaded,
            Unloaded
        }
    }
}
