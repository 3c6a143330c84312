using System;
using System.Collections.Generic;
using System.Threading;

namespace PrintShopServer.Threading
{
	/// <summary>
	/// First-come ticket lock: callers queue a Guid and wait until theirs is at the head; Unlock
	/// removes the caller's ticket from the head.
	/// </summary>
	class LockManager
	{
		public Guid Lock()
		{
			Guid ticket = Guid.NewGuid();
			try
			{
				bool waiting_in;
				lock (this)
				{
					m_tickets.Enqueue(ticket);
					// The caller gets in immediately only when its ticket is the only one in the
					// queue.
					waiting_in = m_tickets.Peek() == ticket;
				}

				DateTime waitStart = DateTime.Now;
				while (!waiting_in)
				{
					TimeSpan waited = DateTime.Now - waitStart;
					// After 60 seconds of waiting, all tickets are dropped, releasing the queue for
					// the other waiters and failing this caller.
					if (waited.TotalSeconds >= 60)
					{
						// deadlock:
						lock (this)
							m_tickets.Clear();
						throw new Exception("Deadlock in either PrintShop Mail instances or PrintShop Web clients.");
					}
					Thread.Sleep(10);

					lock (this)
					{
						// A ticket dropped by a deadlock clear queues again, so the waiters still go
						// in one at a time.
						if (!m_tickets.Contains(ticket))
							m_tickets.Enqueue(ticket);
						waiting_in = m_tickets.Peek() == ticket;
					}
				}
			}
			catch (Exception ex)
			{
				ticket = Guid.Empty;
				throw ex;
			}
			return ticket;
		}

		public void Unlock(Guid ticket)
		{
			lock (this)
			{
				try
				{
					// Removes the head only when it is the caller's ticket; a ticket dropped by a
					// deadlock clear is no longer queued.
					if (m_tickets.Count > 0 && m_tickets.Peek() == ticket)
						m_tickets.Dequeue();
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
		}

		private Queue<Guid> m_tickets = new Queue<Guid>();
	}
}
