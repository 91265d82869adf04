namespace TELVEVIO.LC.Base
{
   /// <summary>
   /// A boolean held by reference, so it can be swapped with Interlocked.Exchange.
   /// </summary>
   public class BoolRefType
   {
      public static readonly BoolRefType True = new BoolRefType(true);
      public static readonly BoolRefType False = new BoolRefType(false);

      public bool Value { get; private set; }

      public BoolRefType()
      {
      }

      private BoolRefType(bool value)
      {
         Value = value;
      }
   }
}
