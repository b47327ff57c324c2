using System.Windows.Forms;
using System.Resources;


namespace I13
{
	/// <summary>
    /// Summary description for I13Test.
	/// </summary>
	public class I13Test : I13Base
	{
		/// <summary>
		/// Adds no members; constructing it only runs the I13Base constructor.
		/// </summary>
		public I13Test()
		{
		}
	}
}
