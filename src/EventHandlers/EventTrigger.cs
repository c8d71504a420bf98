using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;

namespace TordaTro.EventHandlers
{
	/// <summary>
	/// This class is used to call a specific method you want to run on the main (Revit) thread.
	/// This should only be done when you need to create / modify the current model
	/// Tasks are added to a queue, with the Execute method looping through this queue and performing the tasks given
	/// </summary>
	public class EventTrigger : IEventHandler
	{
		private ExternalEvent extEvent;
		
		private ConcurrentQueue<Action> tasks = new ConcurrentQueue<Action>();

		internal EventTrigger()
		{
			extEvent = ExternalEvent.Create(this);
		}

		~EventTrigger()
		{
			extEvent.Dispose();
		}

		public void Raise()
		{
			extEvent.Raise();
		}

		public void Execute(UIApplication app)
		{
			// Drains every queued task in one run, including tasks added while draining.
			while (tasks.TryDequeue(out Action task))
			{
				task.Invoke();
			}
		}

		internal void AddTask(Action task)
		{
			// Raises only when the queue goes from empty to one task; later tasks ride on the
			// pending raise and are picked up by the same drain. The lock keeps two callers from
			// both enqueuing before either counts.
			lock (tasks)
			{
				tasks.Enqueue(task);
				if (tasks.Count == 1)
				{
					Raise();
				}
			}
		}

		public string GetName()
		{
			return "3D Repo Event Trigger";
		}
	}
}
