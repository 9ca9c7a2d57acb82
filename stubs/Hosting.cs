// Stand-in for System.Web.Hosting.HostingEnvironment (ASP.NET hosting; Mono's Impersonate throws):
// outside ASP.NET there is no application identity to take on, so the caller keeps its own.
namespace System.Web.Hosting
{
    public static class HostingEnvironment
    {
        public static IDisposable Impersonate()
        {
            return new KeepOwnIdentity();
        }

        private class KeepOwnIdentity : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
