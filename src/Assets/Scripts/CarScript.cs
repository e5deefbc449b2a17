/*
 * Simulates one train car or engine. Its logical position and rotation live in fields, are
 * integrated in FixedUpdate and then copied to the transform with a raised z and a display tilt.
 * Engines take throttle and steering from W/S/A/D keys when player_controlled, or chase target
 * otherwise. Update fires the GunBatteryScript broadside on Q/E, or when the target sits beside
 * the car. Cars form a chain through next_car/prev_car, held together by a spring between ends,
 * pushed apart by sphere overlaps with cars from LevelScript.GetCars, and coupled when ends meet.
 * Heat and damage tint the car and, at 1, mark it destroyed and notify LevelScript.
 */
using UnityEngine;
using UnityScript.Lang;

[System.Serializable]
public class CarScript : MonoBehaviour
{
	public float movement_accel;
	public float movement_speed;
	public float max_speed;
	/// <summary>
	/// Authoritative position used by the physics. The transform receives a copy raised 0.15 on z.
	/// </summary>
	public Vector3 position;
	public Quaternion rotation;
	/// <summary>
	/// Tilt-only rotation, multiplied onto rotation just for the transform.
	/// </summary>
	public Quaternion display_rotation;
	private float tilt_amount;
	private float tilt_vel;
	public float turn_accel;
	private float turn_speed;
	public AudioClip steam_sound;
	public AudioClip explode_sound;
	public float steam_sound_delay;
	private float cur_steam_sound_delay;
	/// <summary>
	/// Velocity from pushes and the coupling spring; it loses 8% each fixed step. drive_velocity is
	/// the separate throttle part.
	/// </summary>
	public Vector3 velocity;
	public Vector3 drive_velocity;
	private GameObject shadow_object;
	public GameObject shadow_prefab;
	/// <summary>
	/// next_car is the car ahead: its rear point is tied to this car's front point. prev_car is the
	/// car behind.
	/// </summary>
	public GameObject next_car;
	public GameObject prev_car;
	public float car_length;
	private float angular_velocity;
	public bool is_engine;
	public float gun_offset;
	public bool player_controlled;
	public GameObject target;
	public float damage;
	public float heat;
	private bool being_heated;
	public GameObject damage_effect;
	private GameObject damage_effect_object;
	public GameObject splode_effect;
	public bool destroyed;
	/// <summary>
	/// Seconds of snapping left after a coupling, set to max_attach_fix by AttachBehind. While it
	/// is positive, the spring and collision pushes are scaled by 1 - attach_fix / max_attach_fix.
	/// At 0.05 of 0.05 they are fully off, and at 0.025 they are half strength.
	/// </summary>
	public float attach_fix;
	public float max_attach_fix;

	public CarScript()
	{
		movement_accel = 1f;
		max_speed = 4f;
		turn_accel = 50f;
		steam_sound_delay = 1f;
		// The first steam puff comes one full delay after start.
		cur_steam_sound_delay = steam_sound_delay;
		velocity = new Vector3(0, 0, 0);
		drive_velocity = new Vector3(0, 0, 0);
		car_length = 0.9f;
		max_attach_fix = 0.05f;
	}

	public virtual void Start()
	{
		// The transform is read once here and then only written by FixedUpdate.
		position = this.transform.position;
		rotation = this.transform.rotation;
		display_rotation = Quaternion.identity;
		if (shadow_prefab)
		{
			shadow_object = (GameObject)Instantiate(shadow_prefab, position, Quaternion.identity);
			float new_a = 0.5f;
			Color shadow_color = ((Renderer)shadow_object.GetComponent(typeof(Renderer))).material.color;
			shadow_color.a = new_a;
			((Renderer)shadow_object.GetComponent(typeof(Renderer))).material.color = shadow_color;
		}
		if (damage_effect)
		{
			damage_effect_object = (GameObject)Instantiate(damage_effect, position, Quaternion.identity);
		}
		// Needs a GunBatteryScript on the same GameObject. Six guns sit along the car's x axis,
		// shifted by gun_offset.
		GunBatteryScript battery = (GunBatteryScript)this.gameObject.GetComponent(typeof(GunBatteryScript));
		battery.AddGun(new Vector3(0.01f + gun_offset, 0, -0.15f));
		battery.AddGun(new Vector3(0.15f + gun_offset, 0, -0.15f));
		battery.AddGun(new Vector3(-0.13f + gun_offset, 0, -0.15f));
		battery.AddGun(new Vector3(0.51f + gun_offset, 0, -0.15f));
		battery.AddGun(new Vector3(0.65f + gun_offset, 0, -0.15f));
		battery.AddGun(new Vector3(0.37f + gun_offset, 0, -0.15f));
	}

	public virtual void Remove()
	{
		if (shadow_object)
		{
			Destroy(shadow_object);
		}
		if (damage_effect_object)
		{
			((ParticleSystem)damage_effect_object.GetComponent(typeof(ParticleSystem))).emissionRate = 0;
		}
		Destroy(this.gameObject);
	}

	public virtual void RotateOnZAxis(float angle)
	{
		rotation = Quaternion.AngleAxis(angle, new Vector3(0, 0, 1)) * rotation;
	}

	public virtual void ApplyForceAtPoint(Vector3 force, Vector3 where)
	{
		// Only planar forces count. The torque uses the lever arm turned 90° about z:
		// tangent·force equals the z part of lever × force. For example, lever (1,0) with force
		// (0,2) gives 2 × 0.9 = 1.8 added to angular_velocity.
		force.z = 0;
		velocity += force * Time.deltaTime;
		Vector3 tangent = Quaternion.AngleAxis(90, new Vector3(0, 0, 1)) * (where - this.transform.position);
		angular_velocity += Vector3.Dot(tangent, force) * 0.9f;
	}

	public virtual void Damage(float how_much)
	{
		if (player_controlled)
		{
			((LevelScript)GameObject.Find("Level").GetComponent(typeof(LevelScript))).UpdateHUDDamaged();
		}
		// Clamped to 1. The destroyed flag makes the death handling below run at most once.
		damage = Mathf.Min(1f, damage + how_much);
		if (damage == 1f && !destroyed)
		{
			destroyed = true;
			if (player_controlled)
			{
				((LevelScript)GameObject.Find("Level").GetComponent(typeof(LevelScript))).PlayerDied(1);
			}
			else
			{
				// Destroyed non-player cars are reported only when they are engines.
				if (is_engine)
				{
					((LevelScript)GameObject.Find("Level").GetComponent(typeof(LevelScript))).EnemyDied();
				}
			}
			AudioSource.PlayClipAtPoint(explode_sound, position, 2f);
			GameObject splode_obj = (GameObject)Instantiate(splode_effect, position, Quaternion.identity);
			splode_obj.transform.position = position;
			splode_obj.transform.rotation = rotation * Quaternion.AngleAxis(90f, new Vector3(0, 0, 1)) * Quaternion.AngleAxis(180f, new Vector3(-1, 0, 0));
			((CleanUpSelf)splode_obj.GetComponent(typeof(CleanUpSelf))).lifetime = 3f;
		}
	}

	public virtual void ApplyImpulseAtPoint(Vector3 force, Vector3 where)
	{
		force.z = 0;
		// Moves position directly; where is ignored.
		position += force;
	}

	public virtual void Update()
	{
		// Only engines, or cars with a car ahead, fire.
		if (!destroyed && (is_engine || next_car))
		{
			GunBatteryScript battery = (GunBatteryScript)this.gameObject.GetComponent(typeof(GunBatteryScript));
			if (player_controlled)
			{
				if (Input.GetKeyDown("q"))
				{
					// FireBattery's return value is added to tilt_vel as recoil roll.
					tilt_vel += battery.FireBattery(false);
				}
				if (Input.GetKeyDown("e"))
				{
					tilt_vel += battery.FireBattery(true);
				}
			}
			else
			{
				if (target && !((CarScript)target.GetComponent(typeof(CarScript))).destroyed)
				{
					Vector3 enemy_position = ((CarScript)target.GetComponent(typeof(CarScript))).position;
					float distance = (enemy_position - position).magnitude;
					if (distance < 5f)
					{
						// The forward axis turned 90° about z. cos > 0.8 means the target is
						// within about 36.9° of that side, and cos < -0.8 means the opposite side.
						Vector3 left_side = Quaternion.AngleAxis(90, new Vector3(0, 0, 1)) * this.transform.rotation * new Vector3(1, 0, 0);
						float cos_angle = Vector3.Dot((enemy_position - position).normalized, left_side);
						if (cos_angle > 0.8f)
						{
							tilt_vel += battery.FireBattery(false);
						}
						else
						{
							if (cos_angle < -0.8f)
							{
								tilt_vel += battery.FireBattery(true);
							}
						}
					}
				}
			}
		}
	}

	public virtual void AttachBehind(GameObject car)
	{
		prev_car = car;
		CarScript car_script = (CarScript)prev_car.GetComponent(typeof(CarScript));
		car_script.next_car = this.gameObject;
		if (player_controlled)
		{
			car_script.player_controlled = true;
		}
		car_script.attach_fix = max_attach_fix;
	}

	public virtual void HandleCarCollision()
	{
		// Broad phase: keep cars whose centres are closer than the sum of both GetSphereSize
		// values, which is 3.6 for two cars of length 0.9.
		GameObject[] cars = (GameObject[])((LevelScript)GameObject.Find("Level").GetComponent(typeof(LevelScript))).GetCars().ToBuiltin(typeof(GameObject));
		UnityScript.Lang.Array car_candidates = new UnityScript.Lang.Array();
		float sphere_size = GetSphereSize();
		GameObject car;
		for (var i = 0; i < cars.Length; i++)
		{
			car = cars[i];
			if (car == this.gameObject)
			{
				continue;
			}
			CarScript other = (CarScript)car.GetComponent(typeof(CarScript));
			float other_size = other.GetSphereSize();
			float distance = (other.position - position).magnitude;
			if (distance < sphere_size + other_size)
			{
				car_candidates.Push(car);
			}
		}
		if (car_candidates.length == 0)
		{
			return;
		}
		Vector3[] my_spheres = (Vector3[])GetCollisionSpheres().ToBuiltin(typeof(Vector3));
		foreach (object candidate in car_candidates)
		{
			GameObject item = (GameObject)candidate;
			Vector3[] cur_spheres = (Vector3[])((CarScript)item.GetComponent(typeof(CarScript))).GetCollisionSpheres().ToBuiltin(typeof(Vector3));
			foreach (Vector3 my_sphere in my_spheres)
			{
				foreach (Vector3 cur_sphere in cur_spheres)
				{
					float distance = (cur_sphere - my_sphere).magnitude;
					// Narrow phase over five spheres each. They touch below 0.7 apart. Example:
					// 0.5 apart gives a penetration of 0.2 and a push of magnitude 10.
					if (distance >= 0.7f)
					{
						continue;
					}
					float penetration = 0.7f - distance;
					Vector3 contact = (cur_sphere + my_sphere) * 0.5f;
					Vector3 contact_impulse = (cur_sphere - my_sphere).normalized * penetration * 50f;
					CarScript other = (CarScript)item.GetComponent(typeof(CarScript));
					if (item == prev_car)
					{
						// A freshly coupled car behind is pushed less while attach_fix runs down,
						// so the coupling is not knocked apart.
						contact_impulse *= 1 - other.attach_fix / max_attach_fix;
					}
					other.ApplyForceAtPoint(contact_impulse, contact);
					ApplyForceAtPoint(-contact_impulse, contact);
					// Auto-coupling needs three things: nothing is already behind this car, it is
					// an engine or is already coupled, and the other car is not an engine. Then
					// this car's rear point must come within 0.6 of the other car's front point.
					if (!prev_car)
					{
						if (next_car || is_engine)
						{
							if (!other.is_engine)
							{
								Vector3 back_end = other.position + item.transform.rotation * new Vector3(other.car_length, 0, 0);
								Vector3 front_end = position - this.transform.rotation * new Vector3(car_length, 0, 0);
								if ((front_end - back_end).magnitude < 0.6f)
								{
									AttachBehind(item);
								}
							}
						}
					}
				}
			}
		}
	}

	public virtual void FixedUpdate()
	{
		if (is_engine && !destroyed)
		{
			if (player_controlled)
			{
				if (Input.GetKey("w"))
				{
					movement_speed += movement_accel * Time.deltaTime;
				}
				if (Input.GetKey("s"))
				{
					movement_speed -= movement_accel * Time.deltaTime;
				}
			}
			else
			{
				if (target && !((CarScript)target.GetComponent(typeof(CarScript))).destroyed)
				{
					Vector3 enemy_position = ((CarScript)target.GetComponent(typeof(CarScript))).position;
					Vector3 forward = this.transform.rotation * new Vector3(1, 0, 0);
					float cos_angle = Vector3.Dot((enemy_position - position).normalized, forward);
					cos_angle = Mathf.Clamp(cos_angle, -1f, 1f);
					// Throttle follows the cosine between heading and target, so a target ahead
					// accelerates and one behind reverses. For example, cos 0.5 with dt 0.02 adds
					// 0.01.
					movement_speed += movement_accel * Time.deltaTime * cos_angle;
				}
				else
				{
					// Without a target, speed brakes toward zero at movement_accel per second and
					// snaps to 0 once within one step of it.
					float dspeed = movement_accel * Time.deltaTime;
					if (movement_speed > dspeed)
					{
						movement_speed -= dspeed;
					}
					else
					{
						if (movement_speed < -dspeed)
						{
							movement_speed += dspeed;
						}
						else
						{
							movement_speed = 0;
						}
					}
				}
			}
		}
		else
		{
			// Cars that are not driven, or are destroyed, coast down 5% per step.
			movement_speed *= 0.95f;
		}
		drive_velocity = rotation * new Vector3(1f, 0, 0) * movement_speed;
		position += velocity * Time.deltaTime + drive_velocity * Time.deltaTime;
		if (is_engine && !destroyed)
		{
			if (player_controlled)
			{
				if (Input.GetKey("a"))
				{
					turn_speed += turn_accel * Time.deltaTime;
				}
				if (Input.GetKey("d"))
				{
					turn_speed -= turn_accel * Time.deltaTime;
				}
			}
			else
			{
				if (target && !((CarScript)target.GetComponent(typeof(CarScript))).destroyed)
				{
					Vector3 enemy_position = ((CarScript)target.GetComponent(typeof(CarScript))).position;
					Vector3 enemy_dir = (enemy_position - position).normalized;
					// When reversing, the goal direction is flipped so the rear points at the
					// target.
					if (movement_speed < 0)
					{
						enemy_dir *= -1f;
					}
					Vector3 current_dir = this.transform.rotation * new Vector3(1, 0, 0);
					Debug.DrawLine(position, position + current_dir * 5, Color.red);
					Debug.DrawLine(position, position + enemy_dir * 5, Color.green);
					float current_angle = Mathf.Atan2(current_dir.y, current_dir.x) * 180f / Mathf.PI;
					float enemy_angle = Mathf.Atan2(enemy_dir.y, enemy_dir.x) * 180f / Mathf.PI;
					// The goal angle is wrapped to within 180° of the heading so the sign picks
					// the shorter turn. Example: heading 170, target -170 becomes 190, so the car
					// turns positive.
					while (enemy_angle > current_angle + 180)
					{
						enemy_angle -= 360;
					}
					while (enemy_angle < current_angle - 180)
					{
						enemy_angle += 360;
					}
					float distance = (enemy_position - position).magnitude;
					// Near the target, the goal shifts 90° toward the heading. Example: heading
					// 30, target at 0 gives a goal of 90, so the car settles with the target
					// beside it for a broadside.
					if (distance < 5f)
					{
						if (current_angle > enemy_angle)
						{
							enemy_angle += 90;
						}
						else
						{
							if (current_angle < enemy_angle)
							{
								enemy_angle -= 90;
							}
						}
					}
					if (current_angle > enemy_angle)
					{
						turn_speed -= turn_accel * Time.deltaTime;
					}
					else
					{
						if (current_angle < enemy_angle)
						{
							turn_speed += turn_accel * Time.deltaTime;
						}
					}
				}
			}
		}
		turn_speed *= 0.95f;
		// Turning scales with movement_speed, so a stopped car cannot turn and reversing turns the
		// other way.
		RotateOnZAxis(Time.deltaTime * turn_speed * movement_speed);
		// Cornering rolls the car. The next lines make tilt a damped spring: stiffness 10, with 5%
		// velocity loss per step.
		tilt_vel -= turn_speed * movement_speed * 0.03f;
		// The clamp applies from the next step, since drive_velocity already used this speed.
		movement_speed = Mathf.Max(- max_speed, Mathf.Min(max_speed, movement_speed));
		tilt_amount += tilt_vel * Time.deltaTime;
		tilt_vel += tilt_amount * -10 * Time.deltaTime;
		tilt_vel *= 0.95f;
		// The -90° about x is the base display pose, and tilt_amount is added to it.
		display_rotation = Quaternion.AngleAxis(tilt_amount - 90, new Vector3(1, 0, 0));
		this.transform.position = position;
		float new_z = this.transform.position.z + 0.15f;
		Vector3 raised_position = this.transform.position;
		raised_position.z = new_z;
		this.transform.position = raised_position;
		this.transform.rotation = rotation * display_rotation;
		if (shadow_object)
		{
			shadow_object.transform.position = position;
			float new_z_shadow = shadow_object.transform.position.z + 0.15f;
			Vector3 shadow_position = shadow_object.transform.position;
			shadow_position.z = new_z_shadow;
			shadow_object.transform.position = shadow_position;
			shadow_object.transform.rotation = rotation * Quaternion.AngleAxis(90, new Vector3(-1, 0, 0));
			// The shadow is nudged 0.05 back and sideways in the car's own frame.
			shadow_object.transform.position = shadow_object.transform.position + rotation * new Vector3(-0.05f, -0.05f, 0);
		}
		if (damage_effect_object)
		{
			damage_effect_object.transform.position = position;
			damage_effect_object.transform.rotation = rotation * Quaternion.AngleAxis(90f, new Vector3(0, 0, 1)) * Quaternion.AngleAxis(90f, new Vector3(-1, 0, 0));
			((CleanUpSelf)damage_effect_object.GetComponent(typeof(CleanUpSelf))).lifetime = 3f;
			if (!destroyed)
			{
				((ParticleSystem)damage_effect_object.GetComponent(typeof(ParticleSystem))).emissionRate = Mathf.Max(heat, damage) * 100;
			}
			else
			{
				((ParticleSystem)damage_effect_object.GetComponent(typeof(ParticleSystem))).emissionRate = 0;
			}
		}
		if (is_engine && !destroyed)
		{
			// The puff timer drains faster with speed, capped at 3. Volume falls from 0.3 at rest
			// to 0.1 at speed 3.33 or more.
			cur_steam_sound_delay -= Mathf.Min(3, Mathf.Abs(movement_speed)) * Time.deltaTime;
			if (cur_steam_sound_delay <= 0)
			{
				cur_steam_sound_delay = steam_sound_delay;
				AudioSource.PlayClipAtPoint(steam_sound, position, 0.3f - 0.2f * Mathf.Min(1, movement_speed * 0.3f));
			}
		}
		if (next_car)
		{
			CarScript next = (CarScript)next_car.GetComponent(typeof(CarScript));
			Vector3 back_end = next.position - next_car.transform.rotation * new Vector3(next.car_length, 0, 0);
			Vector3 front_end = position + this.transform.rotation * new Vector3(car_length, 0, 0);
			// A spring with stiffness 200 pulls this car's front point to the rear point of the
			// car ahead, with equal and opposite forces.
			Vector3 attach_force = (back_end - front_end) * 200f;
			if (attach_fix > 0)
			{
				// Snaps part of the gap closed first, then decays attach_fix and scales the spring
				// by the new fraction.
				position += (back_end - front_end) * attach_fix / max_attach_fix;
				attach_fix = Mathf.Max(0, attach_fix - Time.deltaTime);
				attach_force *= 1 - attach_fix / max_attach_fix;
			}
			next.ApplyForceAtPoint(-attach_force, back_end);
			ApplyForceAtPoint(attach_force, front_end);
		}
		RotateOnZAxis(Time.deltaTime * angular_velocity);
		angular_velocity *= 0.95f;
		velocity *= 0.92f;
		((Rigidbody)this.GetComponent(typeof(Rigidbody))).velocity = velocity + drive_velocity;
		HandleCarCollision();
		if (is_engine && player_controlled && !destroyed)
		{
			((LevelScript)GameObject.Find("Level").GetComponent(typeof(LevelScript))).UpdateHUDHeat(heat);
		}
		// Heat cools at 0.3 per second unless Heat ran since the last step. being_heated is
		// cleared at the end of this method, so Heat must be called every step to hold heat.
		if (!being_heated)
		{
			heat = Mathf.Max(0, heat - Time.deltaTime * 0.3f);
		}
		// Damage heals at 0.1 per second, but a car that reached 1 stays at 1.
		if (damage < 1)
		{
			damage = Mathf.Max(0, damage - Time.deltaTime * 0.1f);
		}
		// Every child needs a Renderer. Red is set to 1, green and blue to 1 - heat, then all
		// three are scaled by 1 - damage/2. Example: heat 0.5 and damage 0.4 give (0.8, 0.4, 0.4).
		foreach (Transform child in this.transform)
		{
			Renderer child_renderer = (Renderer)child.gameObject.GetComponent(typeof(Renderer));
			Color color = child_renderer.material.color;
			color.r = 1f;
			child_renderer.material.color = color;
			color = child_renderer.material.color;
			color.g = 1 - heat;
			child_renderer.material.color = color;
			color = child_renderer.material.color;
			color.b = 1 - heat;
			child_renderer.material.color = color;
			color = child_renderer.material.color;
			color.r = child_renderer.material.color.r * (1 - damage * 0.5f);
			child_renderer.material.color = color;
			color = child_renderer.material.color;
			color.g = child_renderer.material.color.g * (1 - damage * 0.5f);
			child_renderer.material.color = color;
			color = child_renderer.material.color;
			color.b = child_renderer.material.color.b * (1 - damage * 0.5f);
			child_renderer.material.color = color;
		}
		being_heated = false;
	}

	public virtual void Heat(float amount)
	{
		being_heated = true;
		// Each call adds a tenth of amount, clamped at 1.
		heat = Mathf.Min(1f, heat + amount * 0.1f);
		if (heat == 1f)
		{
			destroyed = true;
			((LevelScript)GameObject.Find("Level").GetComponent(typeof(LevelScript))).PlayerDied(0);
		}
	}

	public virtual UnityScript.Lang.Array GetCollisionSpheres()
	{
		UnityScript.Lang.Array result = new UnityScript.Lang.Array();
		Vector3 forward = this.transform.rotation * new Vector3(1, 0, 0);
		// Five centres along the heading at -0.6·length to +0.6·length in 0.3·length steps,
		// flattened to z = 0.
		for (int i = -2; i <= 2; i++)
		{
			Vector3 circle = this.transform.position + forward * i * (0.3f * car_length);
			circle.z = 0;
			result.Push(circle);
		}
		return result;
	}

	public virtual float GetSphereSize()
	{
		// Broad-phase reach for HandleCarCollision.
		return car_length * 2f;
	}

	public virtual void OnDrawGizmos()
	{
		// Draws the rear and front coupling points used by the spring.
		Gizmos.DrawWireSphere(position - this.transform.rotation * new Vector3(car_length, 0, 0), 0.3f);
		Gizmos.DrawWireSphere(position + this.transform.rotation * new Vector3(car_length, 0, 0), 0.3f);
	}
}
