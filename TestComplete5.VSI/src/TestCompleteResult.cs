using System;
using Microsoft.VisualStudio.TestTools.Common;
using System.IO;
using System.Runtime.InteropServices;

namespace TestComplete5.VSI.Tests
{
	/////////////////////////////////////////////////////////////////////////////
	/// <summary>
	///  Defines the result. The TestCompleteResult class derives from TestResult and
	///  can hold additional information associated with the execution of an 
	///  individual TestComplete5 test.
	/// </summary>
	/////////////////////////////////////////////////////////////////////////////
    [Serializable]
	public class TestCompleteResult : TestResult
	{
		/// <summary>
		/// The log bytes travel with the serialized result. The temp file name is not serialized,
		/// so each process writes its own copy on first use.
		/// </summary>
		[Serializable]
		private class FileHandle
		{
			private byte[] contents;		// file contents
			[NonSerialized]
			private string tmpFileName;

			/// <summary>
			/// Parameterless constructor kept for serialization.
			/// </summary>
			private FileHandle()
			{ }

			// creates a file based on its contents
			public FileHandle(string filePath)
			{
				// The whole file is read into memory at once, so later deleting the source file
				// does not affect the result.
				contents = File.ReadAllBytes(filePath);
			}

			// destructor, deletes temporary file
			~FileHandle()
			{
				// When the handle is collected, the finalizer deletes the temp file. Clones share
				// the handle, so the file lives as long as any of them.
				if ( tmpFileName != null )
					File.Delete(tmpFileName);
			}

			// obtains the full name of the file with its contents
			// creates temporary file if it does not exist. 
			public string ResultFile
			{
				get
				{
					if ( tmpFileName == null )
					{
						// create a temp file
						tmpFileName = Path.GetTempFileName();
						// GetTempFileName creates an empty .tmp file. It is removed so that only
						// the .mht copy is left, e.g. "tmp1A.tmp" becomes "tmp1A.mht".
						File.Delete(tmpFileName);
						tmpFileName = Path.ChangeExtension(tmpFileName, ".mht");
						// Written once, on first access; later reads return the same path.
						File.WriteAllBytes(tmpFileName, contents);
					}
					return tmpFileName;
				}
			}
		}
				
		private FileHandle fileHandle;
		/////////////////////////
		/// Private default constructor. This is a must for serialization while using C# generated classes.
		/////////////////////////
		private TestCompleteResult() 
		{
		}

		//////////////////////////////////////////////////////////
		/// <summary>
		/// Initializes new instance of the TestCompleteResult class. 
		/// </summary>
		//////////////////////////////////////////////////////////
		public TestCompleteResult(ComputerInfo computerInfo, Guid runId, TestCompleteTest test)
			: base(computerInfo, runId, test)
		{
		}

		//////////////////////////////////////////////////////////
		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="copy">The result to be copied</param>
		//////////////////////////////////////////////////////////
		protected TestCompleteResult(TestCompleteResult copy) : base(copy) 
		{
			// The handle is shared, not copied, so a clone and its source point to one temp file.
			fileHandle = copy.fileHandle;
		}

		//////////////////////////////////////////////////////////
		/// <summary>
		/// Makes a deep copy of this set of results
		/// </summary>
		/// <returns>A clone of this object</returns>
		//////////////////////////////////////////////////////////
		public override object Clone() 
		{
			return new TestCompleteResult(this);
		}

        public string ResultFileName
        {
            get
            {
                // Returns "" when no file was ever assigned; InvokeResultViewer relies on this to
                // skip showing a window.
                if ( fileHandle != null )
                    return fileHandle.ResultFile;
                else 
                    return "";
            }
            set
            {
                // Reads the file immediately; a missing file throws FileNotFoundException from
                // File.ReadAllBytes.
                fileHandle = new FileHandle(value);
            }
        }
	}
}
