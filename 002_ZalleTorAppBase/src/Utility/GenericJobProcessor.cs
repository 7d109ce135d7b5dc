using System;
using System.Collections.Generic;

using System.Threading;

namespace ZalleTor.App.Base.Utility
{
	/// <summary>
	/// Třída pracující ve vlastním vlákně, která vykonává naplánované úlohy - úlohy jsou umísťovány do fronty zpracování pomocí metody AddJob.
	/// Pokud dojde k chybě Abort na úlohu jsou proveden limit žádaný počtem pokusů a úloha je následně odebrána. POkud se zpracování nepodaří - vrátí false, úloha je
	/// naplánována na další pokus.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public abstract class GenericJobProcessor<T> : IDisposable
	{
		/// <summary>
		/// Called on the worker thread with no lock held. True removes the job; false reschedules
		/// it after waitMilis, raised to at least MinWaitTime. A thrown exception counts as a
		/// failure.
		/// </summary>
		protected abstract bool ProcessJob(T job, out int waitMilis);
		public const int MinWaitTime = 100;
		private const int SLEEP_TIME_WHEN_EMPTY = 100;
		//název vlákna pracující s úlohami
		private string name;
		//vlákno pro provedení úloh
		private Thread thread = null;
		//opuštění vlákna
		private volatile bool orderToStop = false;

		/// <summary>
		/// One lock guards jobQueue and the NextRunTime and FailedCount of every queued job.
		/// </summary>
		private ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

		/// <summary>
		/// Order matters: priority jobs go to the front, and the worker takes due jobs in this
		/// order.
		/// </summary>
		private List<GenericJob<T>> jobQueue = new List<GenericJob<T>>();
		
		/// <summary>
		/// Požádání vlákna o konec činnosti
		/// </summary>
		public bool OrderToStop
		{
			get { return orderToStop; }
			set { orderToStop = value; }
		}

		/// <summary>
		/// Stav prázdnosti fronty
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				try
				{
					locker.EnterReadLock();
					try
					{
						return jobQueue.Count == 0;
					}
					finally
					{
						locker.ExitReadLock();
					}
				}
				catch (ThreadInterruptedException)
				{
					// An interrupt while taking the lock restarts the whole check. Stop interrupts
					// the worker, so this path is expected.
					return IsEmpty;
				}
			}
		}

		/// <summary>
		/// Maximální počet selhání na jednu úlohu. Pokud tento počet je překročen úloha je odebrána. Přičíst neselhání jsou voláním metody ProcessJob do které je předáná úloha k naplánování
		/// </summary>

		private int maxFailuresPerJob = 5;
		/// <summary>
		/// A job is dropped on the first exception after FailedCount reaches this value, so it gets
		/// this many retries plus the first attempt.
		/// </summary>
		public int MaxFailuresPerJob
		{
			get { return maxFailuresPerJob; }
			set { maxFailuresPerJob = value; }
		}

		public GenericJobProcessor(string name)
		{
			this.name = name;
		}

		public void Start()
		{
			thread = new Thread(run);
			thread.Start();
		}

		/// <summary>
		/// Zastaví běh vlákna
		/// </summary>
		/// <param name="timeout">
		/// Pokud je timeout >0 čeká se timeout millisekund na to než je provedeno natvrdo ukončení. Pokud je timeout <0 je zavoláno Join bez timeout (neoplatí se použít
		/// pokud je doba zpracování vlákna neznámá)</param>
		public void Stop(int timeout)
		{
			OrderToStop = true;
			if (thread != null)
			{
				// Interrupt wakes the worker from Sleep, so it sees OrderToStop without waiting
				// out SLEEP_TIME_WHEN_EMPTY.
				thread.Interrupt();

				// A timeout of zero or less falls through to an unbounded Join.
				if (timeout > 0)
				{
					if (!thread.Join(timeout))
						thread.Abort();
				}
				else
					thread.Join();
			}

			thread = null;
		}


		/// <summary>
		/// Přidání úlohy ke zpracování
		/// </summary>
		/// <param name="job">Úloha</param>
		/// <param name="hasPriority">True, pokud má přidávaná úloha prioritu, tj. bude vykonána před ostatními. False, pokud má být přidána do fronty bez priorty</param>
		/// <returns>True, pokud byla úloha přidána. False, pokud uloha existuje - ve frontě a není to požadavek o přechod do prioritního stavu (nejde duplikovat!)</returns>
		public bool AddJob(T job, bool hasPriority)
		{
			locker.EnterWriteLock();

			try
			{
				GenericJob<T> gj = new GenericJob<T>(job);
				// Contains relies on GenericJob<T> equality, so a job equal to one already queued
				// is never added twice.
				if (jobQueue.Contains(gj))
				{
					//pokud uloha chce prioritu a je již ve fronte
					if (hasPriority)
					{
						jobQueue.Remove(gj);
						// MinValue makes the promoted job due at once on the next pass.
						gj.NextRunTime = DateTime.MinValue;
						jobQueue.Insert(0, gj);
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					if (hasPriority)
						jobQueue.Insert(0, gj);
					else
						jobQueue.Add(gj);

					return true;
				}
			}
			finally
			{
				locker.ExitWriteLock();
			}
		}

		/// <summary>
		/// Test obsahuje úloha ({T}) danou úlohu - vč porovnání podle všech položek (checsum)
		/// </summary>
		/// <param name="job"></param>
		/// <returns></returns>
		public bool ContainsJob(T job)
		{
			try
			{
				locker.EnterReadLock();
				GenericJob<T> gj = new GenericJob<T>(job);
				return jobQueue.Contains(gj);
			}
			finally
			{
				locker.ExitReadLock();
			}
		}


		/// <summary>
		/// Provedení kontroly uspání vlákna
		/// </summary>
		private void run()
		{
			if (Logger.Log.IsInfoEnabled)
				Logger.Log.InfoFormat("Vlákno zpracovávače {0} úloh spuštěno...", name);

			while (true)
			{
				if (OrderToStop)
					return;
				
				if (IsEmpty)
				{
					try
					{
						Thread.Sleep(SLEEP_TIME_WHEN_EMPTY);
					}
					catch (ThreadInterruptedException)
					{
						//vzbuzeno - jdu zkontrolovat úlohy
					}
				}
				else
				{
					//pokud je cokoliv ve frontě práce - zkoumám se zpracovánim

					//načtu úlohy
					List<GenericJob<T>> dueJobs = new List<GenericJob<T>>();

					try
					{
						locker.EnterReadLock();
					}
					catch (ThreadInterruptedException)
					{
						// Stop interrupts the worker while it waits: the next pass sees OrderToStop.
						continue;
					}
					try
					{
						//proveď kopii úloh které mohou být provedeny
						foreach (GenericJob<T> job in jobQueue)
						{
							// Only jobs already due are copied. ProcessJob then runs outside the
							// lock, so AddJob is not blocked during processing.
							if (job.NextRunTime < DateTime.Now)
								dueJobs.Add(job);
						}
					}
					finally
					{
						locker.ExitReadLock();
					}

					//Že je co - mám úlohy ke zpracování - tak je zpracuji
					if (dueJobs.Count > 0)
					{
						foreach (GenericJob<T> job in dueJobs)
						{
							bool result;
							int waitMilis = 0;
							bool hasAbort = false;
							try
							{
								result = ProcessJob(job.Job, out waitMilis);
							}
							catch (Exception e)
							{
								Logger.Log.Error("Došlo k chybě při zpracování úlohy " + job.Job, e);
								hasAbort = true;
								result = false;
							}

							// A job removed or replaced in the meantime is still updated here;
							// Remove on a missing item does nothing.
							locker.EnterWriteLock();
							try
							{
								if (hasAbort)
								{
									if (job.FailedCount >= maxFailuresPerJob)
									{
										Logger.Log.InfoFormat("Úloha {0} překročila maximální počet chyb zpracování!", job.Job);
										jobQueue.Remove(job);
									}
									else
									{
										// Failed jobs wait at least 500 ms. With the default limit
										// of 5, a job that always throws runs 6 times.
										int intWaitMilis = Math.Max(waitMilis, 500);
										job.NextRunTime = DateTime.Now.AddMilliseconds(intWaitMilis);
										job.FailedCount++;
									}
								}
								else if (result)
									jobQueue.Remove(job);
								else
								{
									if (waitMilis < MinWaitTime)
										waitMilis = MinWaitTime;

									job.NextRunTime = DateTime.Now.AddMilliseconds(waitMilis);
								}
							}
							finally
							{
								locker.ExitWriteLock();
							}
						}
					}
					else
					{
						//nejsou úlohy k provedení - uspí se na dobu SLEEP_TIME_WHEN_EMPTY
						try
						{
							Thread.Sleep(SLEEP_TIME_WHEN_EMPTY);
						}
						catch (ThreadInterruptedException)
						{
						}
					}
				}
			}
		}

		public void Dispose()
		{
			// Waits at most 500 ms for the worker, then aborts it.
			Stop(500);
		}
	}
}
