/*
 * Drives an enemy that turns toward a target's predicted position, walks at a distance-dependent
 * speed, and breathes fire once close. FixedUpdate does all the steering, animation, flamethrower
 * and shadow updates, then checks for nearby cannonballs; touching the Player or a cannonball
 * leads to Die, which spawns effects, calls Remove and notifies the Level object's LevelScript.
 * Angle is kept in degrees and turned into a z-axis rotation by GetRotation.
 */
using System;
using UnityEngine;

/// <summary>
/// This enemy trails around chasing you, then spits fire.
/// </summary>
[Serializable]
public class RoboBugScript : MonoBehaviour
{
    public GameObject target;
    public AudioClip splat_sound;
    public float angle;
    private GameObject shadow_object;
    public GameObject shadow_prefab;
    public GameObject explode_particles;
    private float speed;
    public GameObject flamethrower_prefab;
    private GameObject flamethrower_object;

    public virtual void Start()
    {
        angle = UnityEngine.Random.Range(0f, 360f);
        // The shadow is optional; it is a half-transparent copy that FixedUpdate repositions every
        // step.
        if (shadow_prefab)
        {
            shadow_object = (GameObject) Instantiate(shadow_prefab, transform.position, transform.rotation);
            Color color = shadow_object.GetComponent<Renderer>().material.color;
            color.a = 0.5f;
            shadow_object.GetComponent<Renderer>().material.color = color;
        }
    }

    public virtual void Remove()
    {
        if (shadow_object)
        {
            Destroy(shadow_object);
        }
        if (flamethrower_object)
        {
            // The flamethrower is not destroyed here; with emission off, its CleanUpSelf removes
            // it when its lifetime runs out.
            flamethrower_object.GetComponent<ParticleSystem>().emissionRate = 0;
        }
        Destroy(gameObject);
    }

    public virtual void Die(Vector3 velocity)
    {
        AudioSource.PlayClipAtPoint(splat_sound, transform.position, 1f);
        // Only this first burst is given a drift, half the killing velocity.
        GameObject particles = (GameObject) Instantiate(explode_particles, transform.position, Quaternion.identity);
        ((CleanUpSelf) particles.GetComponent(typeof(CleanUpSelf))).velocity = velocity * 0.5f;
        Instantiate(explode_particles, transform.position, Quaternion.identity);
        Remove();
        ((LevelScript) GameObject.Find("Level").GetComponent(typeof(LevelScript))).BadGuyDied(gameObject);
    }

    public virtual Quaternion GetRotation()
    {
        // Quaternion.EulerAngles takes radians, so the degree angle is converted first; 90 degrees
        // gives PI/2 about z.
        return Quaternion.EulerAngles(0f, 0f, (angle / 180f) * Mathf.PI);
    }

    public virtual Vector3 GetForwards()
    {
        return GetRotation() * new Vector3(1f, 0f, 0f);
    }

    public virtual Vector3 GetFlamethrowerPosition()
    {
        return transform.position + (GetForwards() * 0.4f) + new Vector3(0f, 0f, -0.17f);
    }

    public virtual Quaternion GetFlamethrowerRotation()
    {
        return transform.rotation * Quaternion.AngleAxis(90f, new Vector3(0f, 1f, 0f));
    }

    public virtual void FixedUpdate()
    {
        Vector3 target_pos = new Vector3();
        float target_angle = 0f;
        float turn_step;
        float old_angle = 0f;
        float distance_from_target;
        if (target)
        {
            // Aiming at the target's position plus its velocity leads a moving car by its velocity
            // vector.
            target_pos = target.transform.position + ((CarScript) target.GetComponent(typeof(CarScript))).velocity;
            Vector3 target_dir = (target_pos - transform.position).normalized;
            target_angle = Mathf.Atan2(target_dir.y, target_dir.x) * 180f / Mathf.PI;
            // These loops bring target_angle within 180 of angle, so the bug turns the short way:
            // angle 170 and target -170 give 190, a 20 degree turn.
            while (target_angle > (angle + 180f))
            {
                target_angle -= 360f;
            }
            while (target_angle < (angle - 180f))
            {
                target_angle += 360f;
            }
            // Turning is capped at 60 degrees per second; a 0.02 step gives 1.2, so 10 toward 12
            // becomes 11.2, and a smaller gap snaps exactly.
            turn_step = 60f * Time.deltaTime;
            old_angle = angle;
            if (Mathf.Abs(angle - target_angle) < turn_step)
            {
                angle = target_angle;
            }
            else if (angle > target_angle)
            {
                angle -= turn_step;
            }
            else if (angle < target_angle)
            {
                angle += turn_step;
            }
        }
        float target_speed = 1f;
        if (target)
        {
            distance_from_target = (target_pos - transform.position).magnitude;
            // Closer than 3 the bug stops, closer than 2 it backs away, beyond 15 it hurries at
            // 10.
            if (distance_from_target < 3f)
            {
                target_speed = 0f;
            }
            if (distance_from_target < 2f)
            {
                target_speed = -1f;
            }
        }
        else
        {
            distance_from_target = 100f;
            target_speed = 0f;
        }
        if (distance_from_target > 15f)
        {
            target_speed = 10f;
        }
        // Each step moves speed 10% of the way to target_speed, so from 0 toward 1 it goes 0.1,
        // then 0.19.
        speed = Mathf.Lerp(speed, target_speed, 0.1f);
        animation["walk"].speed = speed * 1.3f;
        var local_rotation = GetRotation();
        if (animation["walk"].speed > 0)
        {
            // Turning adds to walk speed with its sign kept, so the legs animate while rotating
            // even when barely moving.
            animation["walk"].speed += Mathf.Abs(angle - old_angle);
        }
        else
        {
            animation["walk"].speed += -Mathf.Abs(angle - old_angle);
        }

        transform.position += GetForwards() * Time.deltaTime * speed;
        transform.rotation = local_rotation * Quaternion.AngleAxis(90f, new Vector3(-1f, 0f, 0f));
        if (!flamethrower_object && (distance_from_target < 3f))
        {
            flamethrower_object = (GameObject) Instantiate(flamethrower_prefab, GetFlamethrowerPosition(), GetFlamethrowerRotation());
        }
        if (flamethrower_object)
        {
            flamethrower_object.transform.position = GetFlamethrowerPosition();
            flamethrower_object.transform.rotation = GetFlamethrowerRotation();
            if (distance_from_target < 3f)
            {
                // Refreshing lifetime each step keeps CleanUpSelf from destroying the flame while
                // in range; out of range it stops emitting and is removed about one second later.
                flamethrower_object.GetComponent<CleanUpSelf>().lifetime = 1f;
                flamethrower_object.GetComponent<ParticleSystem>().emissionRate = 100;
                // Heat is applied only when facing within 30 degrees of the target, at 1 per
                // second.
                if (Mathf.Abs(angle - target_angle) < 30)
                {
                    ((CarScript) target.GetComponent(typeof(CarScript))).Heat(1f * Time.deltaTime);
                }
            }
            else
            {
                flamethrower_object.GetComponent<ParticleSystem>().emissionRate = 0;
            }
        }
        if (shadow_object)
        {
            shadow_object.transform.position = transform.position - new Vector3(0f, 0f, 0.1f);
            shadow_object.transform.rotation = transform.rotation;
            shadow_object.transform.position += transform.rotation * new Vector3(-0.05f, -0.05f, 0f);
        }
        float cannon_radius = 0.7f;
        // Any cannonball clone within 0.7 kills the bug; if several overlap, the last one found
        // supplies the velocity.
        Collider[] colliders = Physics.OverlapSphere(transform.position, cannon_radius);
        bool is_hit = false;
        Vector3 cannon_velocity = new Vector3();
        foreach (Collider collider in colliders)
        {
            if (collider.name == "CannonBall(Clone)")
            {
                is_hit = true;
                cannon_velocity = ((CannonBallScript) collider.GetComponent(typeof(CannonBallScript))).velocity;
            }
        }
        if (is_hit)
        {
            Die(cannon_velocity);
        }
    }

    public virtual void OnCollisionEnter(Collision collision)
    {
        if (collision.other.name == "Player")
        {
            // Ramming by the Player kills the bug, passing the car's combined velocity on to the
            // particles.
            Die(((CarScript) collision.other.GetComponent(typeof(CarScript))).velocity + ((CarScript) collision.other.GetComponent(typeof(CarScript))).drive_velocity);
        }
    }

    public virtual void Main()
    {
    }
}
