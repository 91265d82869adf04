namespace TELVEVIO.LC.Device.Interfaces.Comm
{
   /// <summary>
   /// A job that a task scanner runs. The caller implements it.
   /// </summary>
   public interface IScannableTask
   {
      string FriendlyName { get; }

      void Execute();
   }
}
