/*
 * Fires a broadside of cannonballs from a vehicle that also carries a CarScript. Gun offsets are
 * registered with AddGun, then FireBattery spawns one ball per slot toward the chosen side, plays
 * a shot sound, starts a cooldown that FixedUpdate drains, and returns a tilt push for the caller.
 * Each ball inherits the vehicle's velocity plus drive velocity.
 */
using System;
using UnityEngine;
using UnityScript.Lang;
using Array = UnityScript.Lang.Array;

[Serializable]
public class GunBatteryScript : MonoBehaviour
{
    public GameObject muzzleflash;
    public GameObject cannonballprefab;
    public float cannon_speed;
    public float vehicle_width;
    public AudioClip shot_sound;
    public float shot_cooldown;
    private float cur_shot_cooldown;
    public Array gun_slots;

    public GunBatteryScript()
    {
        cannon_speed = 5f;
        vehicle_width = 0.4f;
        shot_cooldown = 0.5f;
        gun_slots = new Array();
    }

    public virtual void Start()
    {
    }

    public virtual void AddGun(Vector3 position)
    {
        gun_slots.Push(position);
    }

    public virtual void FireCannonBall(Vector3 position, Vector3 direction, bool _makes_impact_sound)
    {
        // Adding the vehicle's motion makes balls move relative to it; with cannon_speed 5 the
        // random factor gives 4.5 to 5.5 along direction before that sum.
        Vector3 car_velocity = ((CarScript) gameObject.GetComponent(typeof(CarScript))).velocity + ((CarScript) gameObject.GetComponent(typeof(CarScript))).drive_velocity;
        GameObject cannonball = (GameObject) Instantiate(cannonballprefab, position, Quaternion.identity);
        ((CannonBallScript) cannonball.GetComponent(typeof(CannonBallScript))).SetVelocity((direction * cannon_speed * UnityEngine.Random.Range(0.9f, 1.1f)) + car_velocity);
        ((CannonBallScript) cannonball.GetComponent(typeof(CannonBallScript))).makes_impact_sound = _makes_impact_sound;
        Instantiate(muzzleflash, position, Quaternion.identity);
    }

    public virtual float FireBattery(bool fire_right)
    {
        if (cur_shot_cooldown <= 0)
        {
            Vector3 position = ((CarScript) gameObject.GetComponent(typeof(CarScript))).position;
            Quaternion rotation = ((CarScript) gameObject.GetComponent(typeof(CarScript))).rotation;
            // Side is the vehicle's local +y turned into world space; firing right flips it.
            Vector3 side = rotation * new Vector3(0f, 1f, 0f);
            if (fire_right)
            {
                side *= -1f;
            }
            Vector3[] gun_positions = (Vector3[]) gun_slots.ToBuiltin(typeof(Vector3));
            for (int i = 0; i < gun_slots.length; i++)
            {
                // Only the middle slot, index length/2 (1 of 3, 2 of 4), is flagged for an impact
                // sound, so a volley has a single such ball.
                FireCannonBall(position + (rotation * gun_positions[i]) + (side * vehicle_width), side, i == (gun_slots.length / 2));
            }
            AudioSource.PlayClipAtPoint(shot_sound, position, 1f);
            cur_shot_cooldown = shot_cooldown;
            // Right volleys return +50 and left -50; a call during cooldown returns 0.
            float tilt_push = 50f;
            if (!fire_right)
            {
                tilt_push *= -1f;
            }
            return tilt_push;
        }
        return 0f;
    }

    public virtual void FixedUpdate()
    {
        cur_shot_cooldown = Mathf.Max(0f, cur_shot_cooldown - Time.deltaTime);
    }

    public virtual void Main()
    {
    }
}
