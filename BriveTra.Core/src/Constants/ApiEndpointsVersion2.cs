/*
 * Lists the second-generation REST routes as constants, nested in static classes per resource so
 * call sites read as ApiEndpointsVersion2.Accounts.ById. Most routes sit under /api/v2/shared,
 * while the client auth, session and withdrawal routes sit under /api/v2/client. Segments in
 * braces, such as {accountId}, are literal text in these strings and must be replaced with real
 * values before a request is sent.
 */
namespace BriveTra.Core.Constants
{
    /// <summary>
    /// Constants for REST API endpoint paths.
    /// </summary>
    public static class ApiEndpointsVersion2
    {
        /// <summary>
        /// ClientHierarchy and Offices.ByParent carry no placeholder, so any filter they need
        /// travels outside the path.
        /// </summary>
        public const string ClientHierarchy = "/api/v2/shared/ClientHierarchy";

        public static class Deals
        {
            public const string ByTicket = "/api/v2/shared/Deals/ticket/{ticketId}";

            public const string ByAccount = "/api/v2/shared/Deals/account/{accountId}";
        }

        public static class Offices
        {
            public const string ById = "/api/v2/shared/Offices/{officeId}";

            public const string ByParent = "/api/v2/shared/Offices/ByParent";
        }

        public static class Groups
        {
            public const string ById = "/api/v2/shared/Groups/{groupId}";
        }

        public static class ClientAuth
        {
            /// <summary>
            /// Letter case is not uniform here: Login keeps a capitalised segment while
            /// refresh-token and logout are lower case, so copy these values exactly.
            /// </summary>
            public const string Login = "/api/v2/client/Auth/Login";

            public const string RefreshToken = "/api/v2/client/Auth/refresh-token";

            public const string Logout = "/api/v2/client/Auth/logout";
        }

        public static class Clients
        {
            public const string All = "/api/v2/shared/Clients";

            public const string ById = "/api/v2/shared/Clients/{clientId}";
        }

        public static class Bars
        {
            public const string SearchCustomPeriod =
                "/api/v2/shared/market-data/Bars/search/custom-period/{symbolId}";
        }

        public static class Accounts
        {
            public const string ByClient = "/api/v2/shared/Accounts/clients/{clientId}";

            public const string ById = "/api/v2/shared/Accounts/{accountId}";

            public const string History = "/api/v2/shared/Accounts/{accountId}/history";

            public const string Summary = "/api/v2/shared/Accounts/{accountId}/summary";

            public const string DetailsByClient =
                "/api/v2/shared/Accounts/clients/{clientId}/details";

            /// <summary>
            /// StatementReport holds two placeholders, {clientId} first and {accountId} second;
            /// both must be filled, and swapping the values still yields a well-formed but
            /// different path.
            /// </summary>
            public const string StatementReport =
                "/api/v2/shared/Accounts/clients/{clientId}/{accountId}/statement-report";

            public const string WithdrawalRequisition =
                "/api/v2/client/Accounts/{accountId}/withdrawal-requisition";
        }

        public static class SymbolsGroup
        {
            public const string All = "/api/v2/shared/SymbolsGroup/All";
        }

        public static class Units
        {
            public const string All = "/api/v2/shared/Units";

            public const string ById = "/api/v2/shared/Units/{unitId}";

            /// <summary>
            /// The {name} value lands in a path segment, so a unit name containing a slash, a space
            /// or a similar character needs URL escaping before it is substituted.
            /// </summary>
            public const string ByName = "/api/v2/shared/Units/by-name/{name}";
        }

        public static class MoneyTransactions
        {
            public const string ByTicket = "/api/v2/shared/MoneyTransactions/ticket/{ticketId}";

            public const string ByAccount = "/api/v2/shared/MoneyTransactions/account/{accountId}";
        }

        public static class ClientSessions
        {
            public const string All = "/api/v2/client/Sessions";

            public const string Disconnect = "/api/v2/client/Sessions/Disconnect";
        }
    }
}
