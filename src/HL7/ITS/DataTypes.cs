namespace MinoTia.HL7.ITS
{
    /// <summary>
    /// The base of every data type, so that a trait value can hold any of them.
    /// </summary>
    public abstract class ANY
    {
    }

    /// <summary>
    /// A coded value with its code system.
    /// </summary>
    public class CE : ANY
    {
        public string code { get; set; }
        public string codeSystem { get; set; }
        public string codeSystemName { get; set; }
        public string displayName { get; set; }
    }

    public class ST : ANY
    {
        public string text { get; set; }
    }

    public class REAL : ANY
    {
        public string value { get; set; }
    }

    public class INT : ANY
    {
        public string value { get; set; }
    }

    public class TS : ANY
    {
        public string value { get; set; }
    }
}
