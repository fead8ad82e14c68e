/*
 * Response definition: code, text, Org and SubCode strings, two requirement flags for excavator
 * and picture, and an integer Sequence.
 */
namespace PolarisApi
{
    public class ResponseDefinition
    {
        public string Code { get; set; }
        public string Text { get; set; }
        public string Org { get; set; }
        public string SubCode { get; set; }
        public bool RequiresExcavator { get; set; }
        public bool RequiresPicture { get; set; }
        public int Sequence { get; set; }
    }
}
