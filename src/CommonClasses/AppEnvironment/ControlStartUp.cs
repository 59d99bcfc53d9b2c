namespace CommonClasses.AppEnvironment
{
    public class ControlStartUp
    {
        /// <summary>
        /// Where the application is started with the system: not at all, for all users (OS) or for the current user.
        /// </summary>
        public enum LevelStartUp
        {
            None = 0,
            OS = 1,
            User = 2,
        }
    }
}
