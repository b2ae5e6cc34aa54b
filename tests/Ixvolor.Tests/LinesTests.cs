/*
 * Draws as many hub lines as the pond topic has, and as many Murk lines as carry the wipe key, all
 * sharing one profile and seeded Rng. No line may repeat before every one has been heard. PickMurk
 * returns indexes into Lines.Murk.
 */
using Ixvolor.Core;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;

namespace Ixvolor.Tests;

public class LinesTests
{
    [Fact]
    public void SeenLineWaitsWhileOthersRemain()
    {
        var p = Profile.New("Pip");
        var rng = Rng.Of(7);
        int n = Lines.Granny["pond"].Length;
        var heard = Enumerable.Range(0, n).Select(_ => Lines.PickHub(Lines.Granny, p, "granny", ["pond"], rng)).ToList();
        Assert.Equal(n, heard.Distinct().Count());

        int m = Lines.Murk.Count(l => l.Key == "wipe");
        var said = Enumerable.Range(0, m).Select(_ => Lines.PickMurk(p, "wipe", rng)).ToList();
        Assert.Equal(m, said.Distinct().Count());
        Assert.All(said, i => Assert.Equal("wipe", Lines.Murk[i].Key));
    }
}
