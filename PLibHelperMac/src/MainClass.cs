using Shared;

namespace PLibHelperMac
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			// Main returns right after this call; args are ignored.
			SharedFunctions.checkActivations();
		}
	}
}
