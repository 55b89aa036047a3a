/*
 * Tags a pooled calibration point as inboard or outboard, defaulting to outboard, and resets its
 * look when the pool hands it out.
 */
using UnityEngine;

public class CalibrationPointComponent : MonoBehaviour, IPoolable
{
    [SerializeField] private Material[] materials;

    public enum CalibrationPointType
    {
        Inboard,
        Outboard
    }

    public CalibrationPointType calibrationPointType = CalibrationPointType.Outboard;

    public Transform GetTransform()
    {
        return transform;
    }

    public void InitializePooledObject(bool isObjectActive)
    {
        gameObject.SetActive(isObjectActive);
        // Always applies the fifth material, so the serialized array needs at least five entries
        // or this line throws IndexOutOfRangeException.
        transform.GetComponent<MeshRenderer>().material = materials[4];
    }
}
