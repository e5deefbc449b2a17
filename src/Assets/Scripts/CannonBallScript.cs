/*
 * Flies a projectile by explicit integration, with gravity added to velocity.z, and drags a ground
 * shadow whose opacity depends on height. Each fixed step raycasts along the path about to be
 * travelled. A hit pushes and damages a TrainCar, and it or reaching z ≥ 0.02 triggers Explode.
 */
using UnityEngine;

[System.Serializable]
public class CannonBallScript : MonoBehaviour
{
	public Vector3 velocity;
	public float gravity;
	public AudioClip impact_sound;
	public GameObject impact_particles;
	public GameObject shadow;
	public bool makes_impact_sound;
	private GameObject shadow_object;

	public virtual void SetVelocity(Vector3 _velocity)
	{
		velocity = _velocity;
	}

	public virtual Vector3 GetShadowPos()
	{
		Vector3 r = this.transform.position;
		// The shadow sits just off the z = 0 ground plane under the ball.
		r.z = -0.01f;
		return r;
	}

	public virtual void Start()
	{
		shadow_object = (GameObject)Instantiate(shadow, GetShadowPos(), Quaternion.AngleAxis(-90, new Vector3(1, 0, 0)));
	}

	public virtual void Explode()
	{
		if (makes_impact_sound)
		{
			AudioSource.PlayClipAtPoint(impact_sound, this.transform.position, 2f);
		}
		Instantiate(impact_particles, this.transform.position + new Vector3(0, 0, -0.1f), Quaternion.identity);
		Destroy(shadow_object);
		Destroy(this.gameObject);
	}

	public virtual void FixedUpdate()
	{
		RaycastHit hit = default(RaycastHit);
		// The ray length equals this step's travel, so a thin collider between steps is not
		// skipped.
		if (Physics.Raycast(this.transform.position, velocity.normalized, out hit, velocity.magnitude * Time.deltaTime))
		{
			if (hit.collider.gameObject.CompareTag("TrainCar"))
			{
				((CarScript)hit.collider.gameObject.GetComponent(typeof(CarScript))).ApplyForceAtPoint(velocity, hit.point);
				((CarScript)hit.collider.gameObject.GetComponent(typeof(CarScript))).Damage(0.1f);
			}
			this.transform.position = hit.point;
			Explode();
		}
		this.transform.position = this.transform.position + velocity * Time.deltaTime;
		velocity.z = velocity.z + gravity * Time.deltaTime;
		shadow_object.transform.position = GetShadowPos();
		// Example: z = -0.5 gives 0.5 - 0.3 = 0.2 alpha, and any z ≥ 0 caps at 0.5.
		float new_a = Mathf.Min(0.5f, 0.5f + this.transform.position.z * 0.6f);
		Color shadow_color = ((Renderer)shadow_object.GetComponent(typeof(Renderer))).material.color;
		shadow_color.a = new_a;
		((Renderer)shadow_object.GetComponent(typeof(Renderer))).material.color = shadow_color;
		// Crossing z = 0.02 counts as reaching the ground.
		if (this.transform.position.z >= 0.02f)
		{
			Explode();
		}
	}
}
