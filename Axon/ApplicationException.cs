/// <summary>
/// Application-level exception with the three standard System.Exception constructors, each passing
/// its arguments straight to the base.
/// </summary>
public class ApplicationException : System.Exception
{
  public ApplicationException()
  {
  }

  public ApplicationException(string message)
    : base(message)
  {
  }

  public ApplicationException(string message, System.Exception innerException)
    : base(message, innerException)
  {
  }
}
