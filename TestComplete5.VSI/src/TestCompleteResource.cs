namespace TestComplete5.VSI.Tests
{
	////////////////////////////////////////////////////////		
	// TestCompleteResource contains the numerical resource identifiers
	// used to register the test type and the package load key.
	////////////////////////////////////////////////////////
	internal class TestCompleteResource
	{
		/// <summary>
		/// These are resource identifiers the IDE looks up when the test type and load key are
		/// registered. Changing one without changing the matching resource breaks the icon, names
		/// or load key.
		/// </summary>
		public const int PackageLoadKey = 500;
		public const int TestIcon = 104;
		public const int TestName = 101;
		public const int TestDescription = 102;
		public const int TestBaseName = 103;
		public const int TestEditorCaption = 105;
		public const int TestNewItemLocation = 106;
		public const int TestNewItemBaseName = 107;
	}
}
