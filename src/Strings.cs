using System.Resources;

namespace I13
{
	/// <summary>
    /// Summary description for Strings.
	/// </summary>
	public class Strings
	{
		/// <summary>
		/// Constructor
		/// </summary>
        public Strings()
        {
        }
    }
}
