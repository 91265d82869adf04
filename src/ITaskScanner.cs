namespace TELVEVIO.LC.Device.Interfaces.Comm
{
   /// <summary>
   /// Runs registered jobs, each on its own schedule.
   /// </summary>
   public interface ITaskScanner
   {
      void AddTask(long timerInterval, IScannableTask task);

      void RemoveTask(IScannableTask task);

      void Start();

      void Resume();

      void Stop();
   }
}
