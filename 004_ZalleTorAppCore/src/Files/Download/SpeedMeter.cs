using System;

namespace ZalleTor.App.Core.Files.Download
{
    /// <summary>
    /// Meric rychlosti prenosu dat.
    /// </summary>
    public class SpeedMeter
    {
        /// <summary>
        /// Suma celkově stažené délky dat.
        /// </summary>
        private long lengthSum = 0;

        /// <summary>
        /// Suma celkové doby stahování dat.
        /// </summary>
        private TimeSpan timeSum = TimeSpan.Zero;

        /// <summary>
        /// Nejvyšší rychlost stahování dat.
        /// </summary>
        private double maxSpeed = 0;

        /// <summary>
        /// Nejnižší rychlost stahování dat.
        /// </summary>
        private double minSpeed = 0;

        /// <summary>
        /// Vrátí data délku celkově stažené délky dat.
        /// </summary>
        /// <value>Délka dat v bytech.</value>
        public long DataLength
        {
            // Running total of bytes since construction or the last Reset.
            get { return this.lengthSum; }
        }

        /// <summary>
        /// Vrátí dobu stahování dat.
        /// </summary>
        /// <value>Doba stahování dat.</value>
        public TimeSpan DowloadTime
        {
            // Includes the 10 ms substituted for every zero-length interval passed to Add.
            get { return this.timeSum; }
        }

        /// <summary>
        /// Vrátí průměrnou rychlost stahování dat.
        /// </summary>
        /// <value>Vrácená rychlost je v kbps.</value>
        public double AvgSpeed
        {
            // Overall rate from the totals, not a mean of the per-sample speeds. For example, 100
            // bytes in 5 s plus 900 bytes in 5 s gives 1000 / 10 / 1024 * 8 ≈ 0.78 kbps.
            get { return this.countAvgSpeed(this.lengthSum, this.timeSum); }
        }

        /// <summary>
        /// Vrátí maximální rychlost stahování dat.
        /// </summary>
        /// <value>Vrácená rychlost je v kbps.</value>
        public double MaxSpeed
        {
            // Highest single-sample speed; stays 0 until a sample with positive length is added.
            get { return this.maxSpeed; }
        }

        /// <summary>
        /// Vrátí minimální rychlost stahování dat.
        /// </summary>
        /// <value>Vrácená rychlost je v kbps.</value>
        public double MinSpeed
        {
            // Lowest single-sample speed. 0 means no sample yet, and a later sample then replaces
            // it.
            get { return this.minSpeed; }
        }

        /// <summary>
        /// Provede reset meric rychlosti stahovaní dat.
        /// </summary>
        public void Reset()
        {
            // All four fields return to the same state as a new instance.
            this.lengthSum = 0;
            this.timeSum = TimeSpan.Zero;
            this.maxSpeed = 0;
            this.minSpeed = 0;
        }
        
        /// <summary>
        /// Přidá data potřebná pro průměrný výpočet rychlosti stahování dat.
        /// </summary>
        /// <param name="lastLength">Délka posledního stažení.</param>
        /// <param name="lastTime">Doba posledního stažení.</param>
        /// <example><code>
        /// SpeedMeter sm = new SpeedMeter();
        /// sm.Add(100, TimeSpan.FromSeconds(5));
        /// </code>
        /// </example>
        /// <returns>Přidaná rychlost v jednotkách v kbps.</returns>
        public double Add(int lastLength, TimeSpan lastTime)
        {
            // Pokud byl prenos doopravdy rychly
            if (lastTime == TimeSpan.Zero)
                lastTime = TimeSpan.FromMilliseconds(10);

            // Souhrn stazene delky
            this.lengthSum += lastLength;

            // Souhrn casu stahovani
            this.timeSum = this.timeSum.Add(lastTime);

            // Vypocet aktualni rychlosti
            double speed = this.countAvgSpeed(lastLength, lastTime);
            // A zero-time sample is measured over the substituted 10 ms, so it can produce a very
            // high maximum.
            if (speed > this.maxSpeed)
                this.maxSpeed = speed;

            // 0 is used as "not set yet", so the first sample always becomes the minimum. A
            // zero-speed sample resets it to 0 and the next sample replaces it again.
            if (this.minSpeed == 0 || speed < this.minSpeed)
                this.minSpeed = speed;

            // The speed of this sample alone, not of the running totals.
            return speed;
        }

        /// <summary>
        /// Spočítá rychlost stahování.
        /// </summary>
        /// <param name="length">Délka stahování dat.</param>
        /// <param name="time">Doba stahování dat.</param>
        /// <returns>Průměrná rychlost v kbps.</returns>
        private double countAvgSpeed(long length, TimeSpan time)
        {
            // Zero length or zero time yields 0 instead of dividing by zero.
            double speed = 0d;
            // Bytes per second / 1024 * 8, in kilobits per second. For example, 100 bytes in 5 s =
            // 20 B/s = 0.15625 kbps.
            if (length > 0 && time.TotalSeconds > 0)
                speed = (length / time.TotalSeconds / 1024) * 8;

            return speed;
        }
    }
}
