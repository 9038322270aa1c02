// Stand-in for the game's portal: the tag a player gives it, the m_target_found object that shows
// when another portal carries the same tag, and the portal as the game's prefab builds it.
using System.Collections.Generic;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    static readonly List<TeleportWorld> portals = new List<TeleportWorld>();
    string text = "";
    public GameObject m_target_found;

    // The game's prefab: a frame and a surface mesh (a collider on the surface), a fire and a
    // smoke particle system, each with its own material, and the m_target_found child.
    public static TeleportWorld Create(string tag)
    {
        GameObject root = new GameObject("Portal");
        AddPart(root, "Frame").AddComponent<MeshRenderer>();
        GameObject surface = AddPart(root, "Surface");
        surface.AddComponent<MeshRenderer>();
        surface.AddComponent<Collider>();
        AddPart(root, "Fire").AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = "portal_fire" };
        AddPart(root, "Smoke").AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = "portal_smoke" };
        GameObject targetFound = AddPart(root, "TargetFound");
        targetFound.SetActive(false);
        TeleportWorld portal = root.AddComponent<TeleportWorld>();
        portal.m_target_found = targetFound;
        portal.SetText(tag);
        return portal;
    }

    static GameObject AddPart(GameObject root, string name)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(root.transform, false);
        return part;
    }

    public string GetText() => text;

    // What a player types into the portal's tag prompt.
    public void SetText(string value)
    {
        text = value;
    }

    void Awake()
    {
        portals.Add(this);
        // The game updates its portals by name on a timer, never by a direct call.
        InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
    }

    void OnDestroy()
    {
        portals.Remove(this);
    }

    void UpdatePortal()
    {
        bool connected = portals.Exists(other => other != this && other.text == text);
        m_target_found.SetActive(connected);
    }
}
