// Stand-in for the Mixpanel C# client's configuration: holds the settings the app makes; the
// stand-in client sends nothing, so HttpPostFn is kept but never called.
using System;

namespace Mixpanel
{
    /// <summary>
    /// How property names are rewritten before they are sent.
    /// </summary>
    public enum MixpanelPropertyNameFormat
    {
        /// <summary>
        /// Names are used exactly as given.
        /// </summary>
        None
    }

    /// <summary>
    /// Settings for a <see cref="MixpanelClient"/>.
    /// </summary>
    public class MixpanelConfig
    {
        /// <summary>
        /// How property names are rewritten; the stand-in always prints them as given.
        /// </summary>
        public MixpanelPropertyNameFormat MixpanelPropertyNameFormat { get; set; }

        /// <summary>
        /// Posts (url, form data) and answers whether it succeeded. Kept, never called: the
        /// stand-in sends nothing over the network.
        /// </summary>
        public Func<string, string, bool> HttpPostFn { get; set; }
    }
}
