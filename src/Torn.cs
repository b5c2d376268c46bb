/*
 * Five kinds of tearing: Ground, Crushed, Blown, Broken and Cut.
 */
namespace Fragmentation {
  public enum Torn { Ground, Crushed, Blown, Broken, Cut }
}
