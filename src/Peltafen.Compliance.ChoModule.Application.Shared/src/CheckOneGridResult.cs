/*
 * Pairs an array of CheckOneGridDto Rows with an int EndRow, which reads 0 when unset.
 */
namespace Peltafen.Compliance.ChoModule
{
    public class CheckOneGridResult
    {
        public CheckOneGridDto[] Rows { get; set; }
        public int EndRow { get; set; }
    }
}
