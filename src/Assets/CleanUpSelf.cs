/*
 * Drifts its object at a fixed velocity each frame and destroys it when the lifetime countdown
 * runs out.
 */
using System;
using UnityEngine;

[Serializable]
public class CleanUpSelf : MonoBehaviour
{
    public float lifetime;
    public Vector3 velocity;

    public CleanUpSelf()
    {
        lifetime = 0.1f;
        velocity = new Vector3(0f, 0f, 0f);
    }

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
        transform.position = transform.position + (velocity * Time.deltaTime);
        lifetime -= Time.deltaTime;
        // Other scripts can reset lifetime to keep the object alive longer.
        if (lifetime <= 0)
        {
            Destroy(gameObject);
        }
    }

    public virtual void Main()
    {
    }
}
