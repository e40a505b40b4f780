using System.Runtime.InteropServices;

namespace TestComplete5.VSI.Tests
{
	/// <summary>
	/// The test type's service: the package offers it, and TestCompleteTuip implements it.
	/// </summary>
	[Guid(TestCompleteConsts.STestCompleteServiceID)]
	public interface STestCompleteTestService
	{
	}
}
