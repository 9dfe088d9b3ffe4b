/*
 * Runs queued tasks on the thread pool, with no more than the given limit of worker loops at once.
 * QueueTask appends to a shared list and starts a new loop only while fewer than the limit are
 * running. Each loop takes tasks in FIFO order until the list is empty, then decrements the count
 * and exits. A thread-static flag marks threads that are running a loop, so inline execution is
 * allowed only there.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace Dravevik.Utils
{
    public class ParallelTaskScheduler : TaskScheduler
    {
	    private readonly int _limit;
		/// <summary>
		/// The number of running worker loops; it is read and changed only under the lock on
		/// _tasks.
		/// </summary>
		private int _delegatesQueued = 0;
		private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
		private readonly TaskFactory _factory;

		[ThreadStatic]
		private static bool __processing = false;

		public ParallelTaskScheduler(int limit)
		{
			_limit = limit;
			// Tasks started through Factory run on this scheduler as long-running tasks that
			// refuse child attachment.
			_factory = new TaskFactory (CancellationToken.None,  TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning, TaskContinuationOptions.None, this);
		}

		public sealed override int MaximumConcurrencyLevel 
		{
			get { return _limit; }
		}

		public TaskFactory Factory
		{
			get { return _factory; }
		}
		
		protected sealed override void QueueTask (Task task)
		{
			lock (_tasks)
			{
				_tasks.AddLast (task);

				if (_delegatesQueued < _limit)
				{
					++_delegatesQueued;
					UpdateThreadPool();
				}
			}
		}
		
		protected sealed override IEnumerable<Task> GetScheduledTasks()
		{
			bool _lockTaken = false;
			try
			{
				// TryEnter avoids blocking a debugger that enumerates the tasks. When the lock is
				// busy, NotSupportedException reports that the list cannot be read right now.
				Monitor.TryEnter (_tasks, ref _lockTaken);
				if (_lockTaken)
				{
					return _tasks;
				}
				throw new NotSupportedException();
			}
			finally
			{
				if (_lockTaken)
				{
					Monitor.Exit (_tasks);
				}
			}
		}
		
		protected sealed override bool TryDequeue(Task task)
		{
			lock (_tasks)
			{
				return _tasks.Remove(task);
			}
		}
		
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// Inlining is refused on threads that are not running a loop, so work stays within the
			// concurrency limit.
			if (! __processing)
			{
				return false;
			}
			
			if (taskWasPreviouslyQueued)
			{
				// A task that was already queued must first be removed from the list; otherwise a
				// loop could run it a second time.
				if (TryDequeue(task))
				{
					return base.TryExecuteTask(task);
				}
				return false;
			}
			return base.TryExecuteTask(task);
		}

		private void UpdateThreadPool()
		{
			ThreadPool.UnsafeQueueUserWorkItem(_ =>
			                                   {
			                                   	__processing = true;
			                                   	try
			                                   	{
			                                   		while (true)
			                                   		{
			                                   			Task _task;
			                                   			lock (_tasks)
			                                   			{
			                                   				if (_tasks.Count == 0)
			                                   				{
			                                   					// The count drops under the same lock as the empty
			                                   					// check, so a task queued right after will see room
			                                   					// and start a new loop.
			                                   					--_delegatesQueued;
			                                   					break;
			                                   				}
			                                   				_task = _tasks.First.Value;
			                                   				_tasks.RemoveFirst();
			                                   			}
                                                            // The task runs outside the lock, so other threads
                                                            // can keep queueing while it executes.
                                                            base.TryExecuteTask(_task);
			                                   		}
			                                   	}
			                                   	finally
			                                   	{
			                                   		__processing = false;
			                                   	}
			                                   }, null);
		}
	}
}
