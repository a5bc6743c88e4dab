// Stand-in for the game's own classes that the plug-in patches and reads, in the global namespace as
// the game has them. The private fields are the ones the patches read through Traverse; the game's
// own work in these methods is not rebuilt.
using UnityEngine;

public enum ItemType
{
    SkullBlue,
    SkullRed
}

public class ItemIdentifier : MonoBehaviour
{
    public ItemType itemType;
    public bool pickedUp;
}

public class ItemPlaceZone : MonoBehaviour
{
}

public class ModifyMaterial : MonoBehaviour
{
    private Renderer rend;

    private void SetValues()
    {
        rend = GetComponent<Renderer>();
    }
}

public class Skull : MonoBehaviour
{
    private ModifyMaterial mod;

    private void Awake()
    {
        mod = GetComponent<ModifyMaterial>();
    }
}

public class Torch : MonoBehaviour
{
    private void Start()
    {
    }
}

public class Grenade : MonoBehaviour
{
    public bool rocket;

    private void Awake()
    {
    }
}
