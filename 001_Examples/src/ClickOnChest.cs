/*
 * Logs where a left click's ray from the assigned camera hits, with the hit object's root name,
 * when anything lies within 10 units.
 */
using UnityEngine;
using forever.UnityLogger;

public class ClickOnChest : MonoBehaviour
{
    public Camera LocalUserCharacterCamera;

    void Update()
    {
        if(Input.GetMouseButtonDown(0))
        {
            var ray = LocalUserCharacterCamera.ScreenPointToRay(Input.mousePosition);

            if (Physics.Raycast(ray, out RaycastHit hit, 10f))
            {
                UnityLogger.Info("[ClickOnChest] GetMouseButtonDown(0) Raycast.Hit(" + hit.point.ToString() + ") [" + hit.transform.root.name + "]");
            }
        }
    }
}
