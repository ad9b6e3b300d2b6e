// Stand-in appliance: see the issue that fills this part.
using Microsoft.AspNetCore.Builder;

namespace ApplianceServer
{
    public static class InboxApi
    {
        public static void Map(WebApplication app, Store store)
        {
        }
    }
}
