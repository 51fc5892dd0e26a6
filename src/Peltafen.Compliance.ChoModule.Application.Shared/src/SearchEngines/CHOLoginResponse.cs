/*
 * CHOLoginResponse wraps a CHOLoginInfo in Success, which is null when unset; the info holds an
 * int Id and four strings, including Token.
 */
namespace Peltafen.Compliance.ChoModule.SearchEngines
{
    public class CHOLoginResponse
    {
        public CHOLoginInfo Success { get; set; }
    }
    public class CHOLoginInfo
    {
        public int Id { get; set; }
        public string Usuario { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }


    }
}
