/*
 * Holds a ball's mutable state: its BallState, position X, step size and start position.
 */
namespace Terminal.Payment.UI
{
  public class Ball
  {
    
    public Ball() { State = BallState.input; X = 0; Step = 0.6f; StartPos = 24;}
    public BallState State { get; set; }
    public float X { get; set; }
    public float Step { get; set; }
    public float StartPos { get; set; }
  }
}
