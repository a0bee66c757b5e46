// Stand-in for the game's assembly and for the mod library that registers modded upgrades, which
// can't be had here: the types the plug-in finds by name, and the shop's spawning of an upgrade box.
using UnityEngine;

public class ItemUpgrade : MonoBehaviour
{
    private void Start() { }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item = null!;
    private void Start() { }
}

public class Item : Object
{
}

// The mod library's component on a modded upgrade.
public class REPOLibItemUpgrade : MonoBehaviour
{
    // Set by the mod library when it registers the upgrade.
    public string _upgradeId = "";
    public string UpgradeId => _upgradeId;
}

public static class UpgradeShop
{
    // The material that every upgrade box prefab shares.
    public static readonly Material BoxMaterial = new Material(new Shader("Standard", "_MainTex")) { name = "Upgrade Pack" };

    // Spawns an upgrade box as the shop does: the item's clone, with its "Mesh" child holding the
    // Upgrade Pack mesh, and the mod library's component when the upgrade is a modded one.
    public static GameObject Spawn(string itemName, string? upgradeId = null)
    {
        var box = new GameObject(itemName + "(Clone)");
        box.AddComponent<ItemUpgrade>();
        box.AddComponent<ItemAttributes>().item = new Item { name = itemName };
        if (upgradeId != null) box.AddComponent<REPOLibItemUpgrade>()._upgradeId = upgradeId;
        var mesh = new GameObject("Mesh");
        mesh.transform.SetParent(box.transform);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Upgrade Pack", vertexCount = 24, subMeshCount = 1 };
        mesh.AddComponent<MeshRenderer>().sharedMaterial = BoxMaterial;
        return box;
    }
}
