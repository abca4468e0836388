using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
namespace MediaServer.PSP
{
	/// <summary>
	/// Summary description for FileFinishedEventArgs.
	/// </summary>
	public class FileFinishedEventArgs: EventArgs
	{
		public bool failed;
		public TreeNode node;
		public string path = "";
		public bool isFile = true;
		public FileFinishedEventArgs(string path, bool fail,bool isFile,TreeNode n)
		{
			node = n;
			this.failed = fail;
			this.path = path;
			this.isFile = isFile;
		}
	}

	/// <summary>
	/// Queues copy and create-folder tasks and runs them in order on one background thread, raising
	/// FileFinished per task and callBack with progress.
	/// </summary>
	public class FileTransfer
	{
		private enum type{file,folder};
		private struct task
		{
			public string oldfile;
			public string newfile;
			public TreeNode node;
			public type kind;
		}

		private ArrayList toDo = new ArrayList();
		public Callback callBack;
		public delegate void Callback(int current,int total);
		public delegate void FileFinishedHandler(object sender,FileFinishedEventArgs e);
		public event FileFinishedHandler FileFinished;
		private bool _sending = false;
		private Thread thread;

		public void Send(string source,string dest,TreeNode node)
		{
			task t;
			t.node = node;
			t.oldfile = source;
			t.newfile = dest;
			t.kind = type.file;
			lock(toDo)
			{
				toDo.Add(t);
				init();
			}
		}

		public void CreateDir(string path, TreeNode n)
		{
			task t = new task();
			t.node = n;
			t.newfile = path;
			t.kind = type.folder;
			lock(toDo)
			{
				toDo.Add(t);
				init();
			}
		}

		public bool Sending
		{
			get{return _sending;}
		}

		/// <summary>
		/// A new thread starts only when no run is active; otherwise the running loop picks up the
		/// added task. Callers hold the lock on toDo, and the flag is set here, so a second call
		/// before the thread runs starts no second thread.
		/// </summary>
		private void init()
		{
			if(!_sending)
			{
				_sending = true;
				ThreadStart t = new ThreadStart(start);
				this.thread = new Thread(t);
				thread.Start();
			}

		}


		/// <summary>
		/// Tasks added while this loop runs are picked up because Count is re-read each pass; the
		/// tasks it went through are cleared only after the last one.
		/// </summary>
		private void start()
		{
			
			this._sending = true;
			task t;
			int i;
			for(i = 0; i<toDo.Count; i++)
			{
				lock(toDo)
					t = (task)toDo[i];
				// A failing task is reported and the loop moves on, so one bad file does not stop
				// the rest of the queue.
				try
				{
					if(this.callBack != null)
						this.callBack(i+1,toDo.Count);
					if(t.kind == type.file)
					{
						// File.Copy without overwrite throws if the destination exists, which is
						// reported as a failed task.
						File.Copy(t.oldfile,t.newfile);
						if(this.FileFinished != null)
							this.FileFinished(this,new FileFinishedEventArgs(t.newfile,false,true,t.node));
					}
					else
					{
						Directory.CreateDirectory(t.newfile);
						if(this.FileFinished != null)
							this.FileFinished(this,new FileFinishedEventArgs(t.newfile,false,false,t.node));
					}
				}
				catch(Exception ex)
				{
					if(this.FileFinished != null)
						this.FileFinished(this,new FileFinishedEventArgs(ex.Message,true,false,t.node));
				}

			}
			// Clearing here resets indexes for the next run; tasks queued after the loop ended but
			// before this point start a new run.
			lock(toDo)
			{
				toDo.RemoveRange(0, i);
				_sending = false;
				if(toDo.Count > 0)
					init();
			}
			if(this.callBack != null)
				this.callBack(-1,1);

		}

	}
}
