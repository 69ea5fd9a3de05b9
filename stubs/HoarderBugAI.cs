// Stand-in for the game's Hoarding Bug: only the field and the two methods that the plugin
// patches. The game's own methods are large; these do nothing, and NoInlining keeps a caller
// from inlining the empty body past Harmony's patch.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HoarderBugAI : MonoBehaviour
{
    public AudioClip[] chitterSFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetectAndLookAtPlayers()
    {
    }
}
