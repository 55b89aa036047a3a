/// <summary>
/// Contract for pooled Unity objects: initialize with an active flag and return the object's
/// Transform.
/// </summary>
public interface IPoolable {
    void InitializePooledObject(bool isObjectActive);
    UnityEngine.Transform GetTransform();
}
