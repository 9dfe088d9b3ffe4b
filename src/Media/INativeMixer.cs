/*
 * Native mixer contract: a setup step, then Execute runs an array of command strings and returns
 * an integer.
 */
namespace Dravevik.Media
{
	public interface INativeMixer
	{
		void Setup();

		int Execute(string[] commands);
	}
}
