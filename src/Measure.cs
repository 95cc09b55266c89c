/*
 * Measures elapsed milliseconds with the Windows performance counter, or with
 * Environment.TickCount when the frequency stays zero. The static frequency is queried by
 * constructors only while it is zero and is then shared; each instance keeps its own start mark,
 * which Start resets.
 */
using System;

using System.Windows.Forms;

using System.Runtime.InteropServices;
namespace SqlBuilder
{
   public class Measure 
    {
        private long s64_Start = 0;


        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
        private static extern int QueryPerformanceCounter(out long s64_Counter);

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
        private static extern int QueryPerformanceFrequency(out long s64_Frequency);


        public  Measure() 
		{
			if( s64_Frequency==0)
			{
				QueryPerformanceFrequency( out s64_Frequency);
				// Ticks per second become ticks per millisecond, so 10,000,000 becomes 10,000.
				s64_Frequency/=1000;
			}

			Start();
		}


		public void Start()
		{
			if(s64_Frequency==0)
			{
				s64_Start = Environment.TickCount;
				return;
			}
			QueryPerformanceCounter(out this.s64_Start);
		}



        static long s64_Frequency=0;
		public int ElapsedTimeInt
		{
			get
			{
				if(s64_Frequency==0)
				{
					return Environment.TickCount-(int)s64_Start;
				}

				long now;
			    QueryPerformanceCounter(out now);
                return (int)((now - s64_Start) / s64_Frequency);
			}
		}


		public string ElapsedTimeStr
		{
			get
			{
				int n = this.ElapsedTimeInt;
				// Shows seconds with three decimals, so 12345 ms gives "12.345".
				return String.Format("{0}.{1}",n/1000,(n%1000).ToString("000"));
			}		
		}

	
	}
}
