/*
 * Holds an error payload whose snake_case members error_code and error are used as they stand;
 * error_code reads 0 when unset.
 */
namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneAPIError
    {
        public int error_code { get; set; }
        public string error { get; set; }
    }
}
