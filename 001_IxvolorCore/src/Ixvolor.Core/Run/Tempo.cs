/*
 * Three run tempo settings with explicit values, from Relaxed to HotJazz.
 */
namespace Ixvolor.Core.Run {
    public enum Tempo {
        Relaxed = 0,
        Standard = 1,
        HotJazz = 2,
    }
}
