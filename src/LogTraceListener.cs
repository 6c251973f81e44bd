/*
 * Routes trace events into a Windows Forms UI. The TraceEvent overrides build a timestamped line
 * for Error, Warning and Information events and post it to LogDispatcher through BeginInvoke on
 * MainForm, so handlers run on that form's thread. The formatted overload also takes a
 * StatusInformation argument out of args and posts it separately through StatusInfoDispatcher,
 * whatever the event type. Plain Write and WriteLine calls are ignored, and nothing is delivered
 * until MainForm is set and its handle exists.
 */
using System;
using System.Text;
using System.Diagnostics;

using System.Windows.Forms;


namespace TalsaNia
{
    public class LogTraceListener : TraceListener
    {
        // LogDispatcher = delegate(text, eventType) 
        public delegate void LogDispatcherDelegate(String text, TraceEventType eventType);
        public event LogDispatcherDelegate LogDispatcher;

        /// <summary>
        /// Handlers of this event receive the raw format string without the timestamp, plus the
        /// event type and the extracted status object.
        /// </summary>
        public delegate void LogStatusInformationDispatcherDelegate(String text, TraceEventType eventType, Logging.StatusInformation statusInfo);
        public event LogStatusInformationDispatcherDelegate StatusInfoDispatcher;

        /// <summary>
        /// The form is used only as the target that marshals dispatch calls onto its UI thread.
        /// </summary>
        private Form mainForm;
        public Form MainForm
        {
            get { return this.mainForm; }
            set { this.mainForm = value; }
        }

        #region === TraceListener

        /// <summary>
        /// Every Write and WriteLine override is empty, so text sent through Trace.Write or
        /// Trace.WriteLine never reaches either event; only TraceEvent calls do.
        /// </summary>
        public override void WriteLine(object o)
        {
        }

        public override void WriteLine(object o, string category)
        {
        }

        public override void WriteLine(string message)
        {
        }

        public override void WriteLine(string message, string category)
        {
        }

        public override void Write(object o)
        {
        }

        public override void Write(object o, string category)
        {
        }

        public override void Write(string message)
        {
        }

        public override void Write(string message, string category)
        {
        }

        public override void TraceEvent(TraceEventCache eventCache, string source,
            TraceEventType eventType, int id, string format,
            params object[] args)
        {
            StringBuilder sb = new StringBuilder();
            Logging.StatusInformation statusInfo = null;
            
            sb.Append(System.DateTime.Now.ToString());
            sb.Append(" ");
            // The format string is appended as is, and args are never substituted into it. For
            // example, format "Saved {0}" with args ["a.txt"] gives "<time> Saved {0}", then a new
            // line with " >>> a.txt".
            sb.Append(format);

            if (args.Length > 0)
            {
                foreach (object o in args)
                {
                    // Exact type tests: a subclass of StatusInformation is not picked out and
                    // falls to the plain ToString branch. A null entry gives an empty line.
                    if (o == null || o.GetType() == typeof(String))
                    {
                        sb.Append("\r\n >>> ");
                        sb.Append(o);
                    }
                    else
                    {
                        if (o.GetType() == typeof(Logging.StatusInformation))
                        {
                            // If several StatusInformation arguments are passed, the last one
                            // replaces the earlier ones, and none of them adds text to the line.
                            statusInfo = (Logging.StatusInformation)o;
                        }
                        else
                        {
                            // Exceptions and every other argument show their ToString text.
                            sb.Append("\r\n >>> ");
                            sb.Append(o.ToString());
                        }
                    }
                }
            }

            // Without a form, or before its handle exists or after it is disposed, there is
            // nothing to marshal onto, so the event is dropped after the text has been built.
            if (this.MainForm != null && this.MainForm.IsHandleCreated)
            {
                switch (eventType)
                {
                    case TraceEventType.Error:
                    case TraceEventType.Warning:
                    case TraceEventType.Information:
                        // BeginInvoke returns at once, and the handler runs later on the form's
                        // thread.
                        MainForm.BeginInvoke(this.LogDispatcher, sb.ToString(), eventType);
                        break;
                    // discard all other events
                    default:
                        break;
                }
                
                if (statusInfo != null)
                {
                    // This call sits outside the switch, so status information is posted even for
                    // Verbose and other event types whose text is discarded.
                    MainForm.BeginInvoke(this.StatusInfoDispatcher, format, eventType, statusInfo);
                }
            }
        }

        /// <summary>
        /// This overload has no args, so it never produces status information; it timestamps the
        /// message directly and otherwise filters exactly like the formatted overload.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType,
            int id, string message)
        {
            if (this.MainForm != null && this.MainForm.IsHandleCreated)
            {
                switch (eventType)
                {
                    case TraceEventType.Error:
                    case TraceEventType.Warning:
                    case TraceEventType.Information:
                        String localMessage = System.DateTime.Now.ToString() + " " + message;
                        MainForm.BeginInvoke(this.LogDispatcher, localMessage, eventType);
                        break;
                    // discard all other events
                    default:
                        break;
                }
            }
        }
        #endregion
    }
}
