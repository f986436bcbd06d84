/*
 * Declares CodeTimer with only an empty constructor and no state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using log4net;
using Newtonsoft.Json.Linq;
using ValviTra.Control;

namespace ValviTra.Debug
{
	class CodeTimer
	{
		public CodeTimer()
		{
			
		}
	}
}
