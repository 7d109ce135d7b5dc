namespace ZalleTor.App.Base.Scheduler {
	/// <summary>
	/// Definuje interface pro třídy/úlohy naplánované k běhu.
	/// </summary>
	public interface IScheduleJob {
		/// <summary>
		/// Odhaduje, zda má úloha spuštěna ihned po startu služby.
		/// </summary>
		bool RunAtStart { get; }

		/// <summary>
		/// Periody, kdy má být úloha spouštěna.
		/// </summary>
		int PeriodInSeconds { get; }

		/// <summary>
		/// Popis prováděné úlohy.
		/// </summary>
		string Description { get; }

		/// <summary>
		/// Metoda, která bude spouštěna let after PeriodInSeconds.
		/// </summary>
		void Run();
	}
}
