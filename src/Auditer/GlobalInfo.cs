namespace Auditer
{
    /// <summary>The credentials of the agent that the last authentication checked.</summary>
    public static class GlobalInfo
    {
        public static string UserName { get; set; }
        public static string Password { get; set; }
        public static int AccessCode { get; set; }
    }
}
