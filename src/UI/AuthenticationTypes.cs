/*
 * Display names of the three sign-in methods a profile can use.
 */
namespace BraneNia.UI
{
    class AuthenticationTypes
    {
        public const string ClientSecret = "Client Secret";
        public const string Certificate = "Certificate";
        public const string Interactive = "Interactive";
    }
}
