/*
 * Probes straight down once when spawned: every collider below it that holds an inboard or
 * outboard calibration zone gets HandleRayIntersection, and the probe object then removes itself.
 */
using UnityEngine;

public class CalibrationPointRayComponent : MonoBehaviour
{
    private Ray _ray;
    private const int DrawDuration = 20;
    private Vector3 _heightOffset = new Vector3(0, .25f, 0);

    private void Awake()
    {
        // This is the fallback removal after one second, for a probe that hits no zone; a hit
        // destroys the probe at once below.
        Destroy(gameObject, 1);

        bool hitSomething = false;

        // Starting 0.25 units above the object lets the ray catch a zone that is level with or
        // slightly above the probe; with a range of 100, the ray reaches 99.75 units below the
        // object.
        _ray = new Ray((gameObject.transform.position + _heightOffset), Vector3.down);

        Debug.DrawLine(_ray.origin, _ray.origin + _ray.direction, Color.magenta, DrawDuration);

        RaycastHit[] hits = Physics.RaycastAll(_ray, 100f);

        foreach (RaycastHit taggedHit in hits)
        {
            var taggedHitParent = taggedHit.collider.gameObject;

            // Inboard is tested first, so a collider that carries both zone types counts only as
            // inboard.
            if (taggedHitParent.GetComponent<InboardCalibrationZoneComponent>())
            {
                var hitComponent = taggedHitParent.GetComponent<InboardCalibrationZoneComponent>();
                hitComponent.HandleRayIntersection();
                hitSomething = true;
            }
            else if (taggedHitParent.GetComponent<OutboardCalibrationZoneComponent>())
            {
                var hitComponent = taggedHitParent.GetComponent<OutboardCalibrationZoneComponent>();
                hitComponent.HandleRayIntersection();
                hitSomething = true;
            }
        }

        if (hitSomething)
        {
            Destroy(gameObject);
        }
    }
}
