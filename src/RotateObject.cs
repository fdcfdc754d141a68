/*
 * Rotates its object each frame by per-axis speeds in degrees per second, by default 10 about Y.
 */
using UnityEngine;

public class RotateObject : MonoBehaviour
{
  public int rotationSpeedX = 0;
  public int rotationSpeedY = 10;
  public int rotationSpeedZ = 0;

  /// <summary>
  /// Random walk: the integer Range excludes its upper bound, so it adds -1, 0 or 1, then clamps to
  /// [-100, 100].
  /// </summary>
  void updateSpeed(ref int speed)
  {
    speed = speed + UnityEngine.Random.Range(-1, 2);
    if (speed < -100)
      speed = -100;
    if (speed > 100)
      speed = 100;
  }
  void Update()
  {
    transform.Rotate(rotationSpeedX * Time.deltaTime, rotationSpeedY * Time.deltaTime, rotationSpeedZ * Time.deltaTime);
  }
}
