namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons on the user interface.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        /// <param name="key">device key</param>
        /// <param name="coverType">cover of the buttons</param>
        /// <param name="size">button size</param>
        /// <param name="item">what each button stands for</param>
        /// <param name="number">how many buttons</param>
        public CPLLCSDKExtensionUIButtonList(string key, string coverType, int size, string item, int number)
        {
        }
    }

    /// <summary>
    /// A button list of which one button, the current mode, is selected at a time.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(string key, string coverType, int size, string item, int number)
            : base(key, coverType, size, item, number)
        {
        }

        /// <summary>The selected mode, null before any.</summary>
        public string Current { get; private set; }

        /// <summary>Select a mode, releasing the one selected before.</summary>
        public void setMode(string mode) => Current = mode;
    }
}
