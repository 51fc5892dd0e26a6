/*
 * Setting keys of the Ldi module, grouped by the service they configure: the Elasticsearch
 * connection, bulletin and more-information searches with credentials, one endpoint per search
 * pack, and tenant retention periods.
 */
namespace Peltafen.Compliance.LdiModule
{
    public static class LdiSettingsNames
    {
        public static class ElasticSearch
        {
            /// <summary>
            /// Every key starts with "Ldi." and a short group code such as ES, BO, IF or MI, which
            /// keeps keys in different groups from colliding.
            /// </summary>
            public const string Endpoint = "Ldi.ES.Endpoint";

            public const string UserName = "Ldi.ES.UserName";

            public const string Password = "Ldi.ES.Password";

            /// <summary>
            /// Keep-alive switch for the TCP connection, kept next to the endpoint, the credentials
            /// and the index name.
            /// </summary>
            public const string KeepAliveTcpConnection = "Ldi.ES.KeepAliveTcpConnection";

            public const string IndexName = "Ldi.ES.IndexName";
        }

        public static class BulletinsSearch
        {
            /// <summary>
            /// Bulletin search takes an endpoint with its own user name and password.
            /// </summary>
            public const string Endpoint = "Ldi.BO.Endpoint";
            public const string UserName = "Ldi.BO.UserName";
            public const string Password = "Ldi.BO.Password";
        }

        public static class InformacionFiscalSearch
        {
            public const string Endpoint = "Ldi.IF.Endpoint";
        }

        public static class PackColombiaMuiscaSearch
        {
            /// <summary>
            /// Pack endpoints are numbered PC1 to PC14 in the order of the pack kinds in
            /// LdiServiceKind, so each number is that kind's value minus 8. For example,
            /// SearchPackColombiaMuisca (9) gives PC1 and SearchPackArgentinaDC (22) gives PC14.
            /// </summary>
            public const string Endpoint = "Ldi.PC1.Endpoint";
        }

        public static class PackColombiaRFSearch
        {
            public const string Endpoint = "Ldi.PC2.Endpoint";
        }

        public static class PackColombiaRUESSearch
        {
            public const string Endpoint = "Ldi.PC3.Endpoint";
        }

        public static class PackColombiaAJSearch
        {
            public const string Endpoint = "Ldi.PC4.Endpoint";
        }

        public static class PackColombiaCCRSearch
        {
            public const string Endpoint = "Ldi.PC5.Endpoint";
        }

        public static class PackColombiaBDMESearch
        {
            public const string Endpoint = "Ldi.PC6.Endpoint";
        }

        public static class PackColombiaRUAFSearch
        {
            public const string Endpoint = "Ldi.PC7.Endpoint";
        }

        public static class PackColombiaRUCOMSearch
        {
            public const string Endpoint = "Ldi.PC8.Endpoint";
        }

        public static class PackColombiaDEFSearch
        {
            public const string Endpoint = "Ldi.PC9.Endpoint";
        }

        public static class PackEcuadorPROJUDSearch
        {
            public const string Endpoint = "Ldi.PC10.Endpoint";
        }

        public static class PackEcuadorANTPENSearch
        {
            public const string Endpoint = "Ldi.PC11.Endpoint";
        }

        public static class PackEcuadorGAFISearch
        {
            public const string Endpoint = "Ldi.PC12.Endpoint";
        }

        public static class PackArgentinaSOSearch
        {
            public const string Endpoint = "Ldi.PC13.Endpoint";
        }

        public static class PackArgentinaDCSearch
        {
            public const string Endpoint = "Ldi.PC14.Endpoint";
        }

        /// <summary>
        /// More-information search needs an endpoint plus a user name and password, like
        /// BulletinsSearch.
        /// </summary>
        public static class MoreInfoSearch
        {
            public const string Endpoint = "Ldi.MI.Endpoint";

            public const string UserName = "Ldi.MI.UserName";

            public const string Password = "Ldi.MI.Password";
        }

        /// <summary>
        /// Lookups use the key text, so ApiSearchesRetention reads the setting named
        /// Ldi.Tenant.ApiSearchRetention, which lacks the plural.
        /// </summary>
        public static class TenancySettings
        {
            /// <summary>
            /// Number of days that we keep API searches
            /// </summary>
            public const string ApiSearchesRetention = "Ldi.Tenant.ApiSearchRetention";

            /// <summary>
            /// Number of days that we keep UI online searches
            /// </summary>
            public const string OnLineSearchesRetention = "Ldi.Tenant.OnLineSearchesRetention";
        }
    }
}
