namespace SOLNOTEC.BaseClass
{
    /// <summary>The program that owns the devices; handed in by the caller.</summary>
    public interface ICPLLCOwner
    {
    }

    /// <summary>A device shown as a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice
    {
        public string Name { get; set; } = string.Empty;
        public string coverType { get; set; } = string.Empty;
    }
}
