/*
 * Checks that the visible transfer list follows the moves and finish events a TaskManager is
 * given, including a task created on its own.
 */
using System.Collections.Generic;
using NntpApp.task;
using Xunit;

namespace NntpApp.Tests
{
	public class TaskManagerTests
	{
		[Fact]
		public void TransferListKeepsOrderWhenTasksMoveAndFinish()
		{
			TaskManager manager = new TaskManager();
			Task a = new Task(), b = new Task(), c = new Task(), stream = new Task();
			manager.FireTaskCreatedList(new List<Task> { a, b, c });
			// a task outside the scheduler (e.g. a stream) shows too
			manager.FireTaskCreated(stream);

			manager.MoveTasks(new List<Task> { c, stream }, true);
			Assert.Equal(new List<Task> { c, stream, a, b }, manager.GetVisibleTasks());

			// After this move c is last (stream, a, b, c); finishing a then removes it, leaving
			// stream, b, c.
			manager.MoveTasks(new List<Task> { c }, false);
			manager.FireTaskFinished(a);
			Assert.Equal(new List<Task> { stream, b, c }, manager.GetVisibleTasks());
		}
	}
}
