/*
 * Each frame, moves the object straight toward target at one unit per second. If any collider
 * within 0.3 units is named "CannonBall(Clone)", it plays splat_sound there and destroys itself.
 */
using UnityEngine;

[System.Serializable]
public class BadGuyScript : MonoBehaviour
{
	public GameObject target;
	public AudioClip splat_sound;

	public BadGuyScript()
	{
	}

	public virtual void Start()
	{
	}

	public virtual void Update()
	{
		Vector3 velocity = target.transform.position - this.transform.position;
		// Normalizing fixes the step length regardless of distance to target.
		velocity = velocity.normalized;
		this.transform.position = this.transform.position + velocity * Time.deltaTime;
		float radius = 0.3f;
		Collider[] colliders = Physics.OverlapSphere(this.transform.position, radius);
		bool hit_by_cannon = false;
		Collider col;
		for (var i = 0; i < colliders.Length; i++)
		{
			col = colliders[i];
			if (col.name=="CannonBall(Clone)")
			{
				hit_by_cannon = true;
			}
		}
		if (hit_by_cannon)
		{
			AudioSource.PlayClipAtPoint(splat_sound, this.transform.position, 1f);
			Destroy(this.gameObject);
		}
	}
}
