/*
 * Buffers formatted log lines in a queue and lets a 100 ms timer append them to one file,
 * encrypting each line through Crypt when a key is given. Trace and its typed wrappers enqueue
 * lines, while the timer tick and StopLog both drain the queue; both sides lock the queue because
 * ticks run on thread-pool threads. Before the timer starts, the constructor either deletes an
 * existing log, or moves it aside when it is too large and prunes old matching files by age.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Timers;

namespace LogTracerPack
{
	
	public class LogTracer
	{
		/// <summary>
		/// Pending lines; every access is under lock(myQ), since drains and enqueues happen on
		/// different threads.
		/// </summary>
		private Queue myQ = new Queue();
		private System.Timers.Timer timer;
		private string _log_trace_file = "";
		private bool _log_trace_run;
		private bool _debugmode;
		private int days_erase_old_log;
		private int mb_to_split_log;
		/// <summary>
		/// Null when the key is empty, so lines are written as plain text.
		/// </summary>
		private Crypt crypt;


		public LogTracer(string log_trace_file, bool log_trace_run, bool debugmode):this( log_trace_file,  log_trace_run,  debugmode, "")
		{
		}
		public LogTracer(string log_trace_file, bool log_trace_run, bool debugmode, string key):this(log_trace_file,  log_trace_run,  debugmode,  key,true ,0 ,0 )
		{
		}

		/// <summary>
		/// The shorter constructors pass an empty key, remove_old true and zero limits, so by
		/// default nothing is encrypted and any existing file is deleted.
		/// </summary>
		public LogTracer(string log_trace_file, bool log_trace_run, bool debugmode, string key,bool remove_old ,  int mb_to_split_log , int days_erase_old_log)
		{
			_log_trace_file = log_trace_file;
			_log_trace_run = log_trace_run;
			_debugmode = debugmode;
			this.days_erase_old_log = days_erase_old_log;
			this.mb_to_split_log = mb_to_split_log;
			if(key.Length>0) {
				crypt = new Crypt(key);
			}
			timer = new System.Timers.Timer();
			timer.Interval = 100;
			timer.Elapsed+=new ElapsedEventHandler(timer_Tick);
			// Runs before StartLog, so rotation and pruning finish before any line is appended.
			DeleteExistingLogFile(remove_old);
			if (_log_trace_run) StartLog();
		}
		
		public void StartLog() {
			 // Start the timer
				timer.Start();
		}
		
		public void StopLog() {
				// Stops ticks first, then drains what remains so queued lines still reach the
				// file.
				timer.Stop();
				SvuotaCoda();
		}
		
		/// <summary>
		/// Opens the file in append mode only when lines are waiting, writes and flushes one line
		/// at a time (as Base64 ciphertext when crypt is set), then closes it. Exceptions are
		/// caught and ignored inside the lock.
		/// </summary>
		private void SvuotaCoda() {
		
			lock(myQ) try {
				
				if(myQ.Count>0) {
					StreamWriter logwriter = new StreamWriter(_log_trace_file, true, System.Text.Encoding.UTF8);

					while (myQ.Count > 0)
					{
						if(crypt != null)
							logwriter.WriteLine(crypt.EncryptString((string)myQ.Dequeue()));
						else
							logwriter.WriteLine((string)myQ.Dequeue());
						logwriter.Flush();
					}

					logwriter.Close();
				}

       	
			}
			catch(Exception) {
			}
		}
		
        private   void timer_Tick(Object source, ElapsedEventArgs e) {
        
        	SvuotaCoda();

        	
		}
        
        
        public void Trace(string traceMessage) {
			Trace( traceMessage,  "");
        }
        
        public void Trace(string traceMessage, string message_type) {
        	Trace( traceMessage,  message_type, true);
        }
        
        public void Trace(string message, string message_type, bool showTimestamp)  {
        	// Messages are dropped unless log_trace_run was true at construction; StartLog and
        	// StopLog never change this flag.
        	if(_log_trace_run==true) {
                      
        		// Log the message
                  
        		string sBkTimeStamp = DateTime.Now.ToShortDateString()+" "+DateTime.Now.ToLongTimeString()+":"+DateTime.Now.Millisecond.ToString();
        		string sMessage = "";
        		
        		if(message_type!=string.Empty){
                  sMessage = string.Format("[{0}] ",message_type);
        		}
        		
        		if(showTimestamp) sMessage +=  string.Format("{0} ", sBkTimeStamp);
        		
        		// Trace("disk full", "ERR") queues "[ERR] <date> <time>:<ms> : disk full". With no
        		// type and no timestamp, sMessage is still empty, so only the message is queued.
        		sMessage += (sMessage.Length>0?": ":"") + message;
   


        		lock(myQ) myQ.Enqueue(sMessage);
        		
        	}
        }
        
        public void Trace_Information(string traceMessage) {
        	Trace(traceMessage, "INFO");	
        }
        
        public void Trace_Warning(string traceMessage) {
        	Trace(traceMessage, "WARN");
        }
        
        public void Trace_New_Line() {
        	// Empty type and no timestamp leave no prefix, so a blank line is queued.
        	Trace("", "",false);
        }
        
        
        public void Trace_Error(string traceMessage) {
        	Trace(traceMessage, "ERR");
        }
        
        public void Trace_Debug(string traceMessage) {
       		// Checked here, so debug lines are never queued unless debugmode was set.
       		if(_debugmode) Trace(traceMessage, "DEBUG");
        }
        
        public void Trace_Start(string traceMessage) {
        	Trace(traceMessage, "START");
        }
        
        public void Trace_Stop(string traceMessage) {
        	Trace(traceMessage, "STOP");
        }
        
        
       public static double ConvertBytesToMegabytes(long bytes)
		{
		    // Float division, so 5,242,880 bytes gives 5.0 and 1,572,864 gives 1.5.
		    return (bytes / 1024f) / 1024f;
		}
       
       public static string GetBKTimeStamp()
		{
		// Local time to the second as 14 digits; used as the suffix of rotated file names.
		return DateTime.Now.ToString("yyyyMMddHHmmss");
		}
        
       /// <summary>
       /// Fractional endDate minus startDate in the named unit, matched case-insensitively. It is
       /// negative when endDate is earlier, and 0 for an unknown unit.
       /// </summary>
       public static double DateDiff(string howtocompare, DateTime startDate, DateTime endDate)
		{
		    double diff = 0;
		 
		    TimeSpan TS = new TimeSpan(endDate.Ticks - startDate.Ticks);
		    switch (howtocompare.ToLower())
		    {
		        case "year":
		            // Uses a fixed 365-day year, so 73 days gives 0.2 years, and 2.4 months in the
		            // next case.
		            diff = TS.TotalDays / 365;
		            break;
		        case "month":
		            diff = TS.TotalDays / 365 * 12;
		            break;
		        case "day":
		            diff = TS.TotalDays;
		            break;
		        case "hour":
		            diff = TS.TotalHours;
		            break;
		        case "minute":
		            diff = TS.TotalMinutes;
		            break;
		        case "second":
		            diff = TS.TotalSeconds;
		            break;
		    }
		    return diff;
		}
		        /// <summary>
		        /// Any exception ends the remaining steps silently, so a failed move also skips
		        /// pruning.
		        /// </summary>
		        private void DeleteExistingLogFile(bool remove_old)
        {
        	
        	
         try {
				
	         	if (File.Exists(_log_trace_file))
	      	
	      				{
	       				if(remove_old) File.Delete(_log_trace_file);
	       				else {
	       					System.IO.FileInfo fiBK = new System.IO.FileInfo(_log_trace_file);
							double megabytes = ConvertBytesToMegabytes(fiBK.Length);
							string log_trace_folder = Path.GetDirectoryName(Path.GetFullPath(_log_trace_file));
							string log_trace_filename = Path.GetFileNameWithoutExtension(_log_trace_file);
							string log_trace_extension = Path.GetExtension(_log_trace_file);
							
							string log_bk;
							// Only when splitting is enabled (mb_to_split_log > 0). For example,
							// app.log over the limit becomes app_<timestamp>.log in the same
							// folder, and the next drain starts a fresh app.log.
							if(mb_to_split_log>0 && megabytes>mb_to_split_log) {
								log_bk = Path.Combine(log_trace_folder, string.Format("{0}_{1}{2}",log_trace_filename,GetBKTimeStamp(),log_trace_extension));
	       						File.Move(_log_trace_file ,log_bk);
							}
	       				
	       		
	       		
	       		
	       					// name*ext matches both the rotated copies and the live log when it
	       					// was not moved, so the age rule can delete the current file too.
	       					string[] files = Directory.GetFiles(log_trace_folder, string.Format("{0}*{1}",log_trace_filename,log_trace_extension));
							if(days_erase_old_log>0) {
								foreach (string file in files)
								{
									DateTime dt = File.GetLastWriteTime(file); 
									// Age comes from last write time in fractional days; a file is
									// deleted only when it is strictly older than the limit.
									if( DateDiff("day", dt, DateTime.Now) > days_erase_old_log)
                        			File.Delete(file);
								}
							}
	       				}
	      				}
         	}
            catch (Exception)
            {
            	
            }
        }
	}
}
