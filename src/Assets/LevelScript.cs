/*
 * Runs a small Unity game from title screen through repeated waves and restarts, keeping every
 * spawned object and HUD overlay in one component. Update sends each frame to UpdateTitle or
 * UpdateGame according to mode. UpdateTitle brightens the title art and then calls StartGame,
 * which builds the player's train of cars. UpdateGame spawns a new wave whenever the bad guy list
 * is empty, handles keys, fades screens and redraws the HUD from fields that public methods such
 * as PlayerDied, UpdateHUDHeat and UpdateHUDDamaged set. FixedUpdate eases the soundtrack volume
 * and places the game camera.
 */
using System;
using System.Collections.Generic;
using UnityScript.Lang;
using UnityEngine;
using Array = UnityScript.Lang.Array;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;


/// <summary>
/// Game controller holding prefabs, live object lists, HUD overlay instances and the title,
/// game-over and camera state that the per-frame methods share.
/// </summary>
[Serializable]
public class LevelScript : MonoBehaviour
{
	/// <summary>
	/// Prefabs cloned by SpawnBadGuys and StartGame.
	/// </summary>
	public GameObject bad_guy_object;
	public GameObject steam_engine_object;
	public GameObject steam_car_object;

	/// <summary>
	/// Live bad guys from the current wave. BadGuyDied removes entries, and an empty list makes
	/// UpdateGame spawn the next wave.
	/// </summary>
	public Array bad_guys = new Array();
	public float bad_guy_cluster_size = 10;

	/// <summary>
	/// StartGame pushes the player's engine first, so index 0 is the player wherever cars[0] is
	/// read. Enemy engines from SpawnBadGuys are appended after it.
	/// </summary>
	public Array cars = new Array();

	/// <summary>
	/// HUD prefabs. Each is instantiated on demand into a matching private field and destroyed when
	/// its condition ends.
	/// </summary>
	public GameObject HUD_layer;
	public GameObject HUD_crewfire_layer;
	public GameObject HUD_crewfire_dead_layer;
	public GameObject HUD_crewko_dead_layer;
	public GameObject HUD_crew_cringe_layer;
	public GameObject HUD_dial_layer;
	public GameObject HUD_fire_layer;
	public GameObject HUD_indicator_layer;

	public GameObject title_background;
	public GameObject title_elements;
	public GameObject title_text;
	public GameObject blackout_prefab;

	public AudioClip gameover_sound;
	public AudioClip victory_sound;

	public Texture indicator_frame_one;
	public Texture indicator_frame_two;

	/// <summary>
	/// Five dial frames. UpdateDial mirrors them to cover all sixteen dial positions.
	/// </summary>
	public Texture dial_zero;
	public Texture dial_one;
	public Texture dial_two;
	public Texture dial_three;
	public Texture dial_four;

	/// <summary>
	/// Title colour levels that UpdateTitle raises toward 1. title_fade runs from 0 to 1 while
	/// UpdateGame fades the title out, and 1 means no fade is running.
	/// </summary>
	private float title_bg_color;
	private float title_el_color;
	private float title_text_alpha;
	private float title_fade = 1;

	private GameObject blackout_object;
	private GameObject title_background_object;
	private GameObject title_elements_object;
	private GameObject title_text_object;

	private GameObject HUD_object;
	private GameObject HUD_crewfire_object;
	private GameObject HUD_crewfire_dead_object;
	private GameObject HUD_crewko_dead_object;
	private GameObject HUD_crew_cringe_object;
	private GameObject HUD_indicator_object;
	private GameObject HUD_dial_object_one;
	private GameObject HUD_dial_object_two;
	private GameObject HUD_dial_object_three;
	private GameObject HUD_fire_object;

	private float soundtrack_volume;

	/// <summary>
	/// Values that mode can take. They select UpdateTitle or UpdateGame in Update.
	/// </summary>
	private int _title_mode = 0;
	private int _game_mode = 1;
	private int mode;

	/// <summary>
	/// Blackout alpha from 0 to 1. It rises after game over, falls after a restart and also drives
	/// dead_shade in UpdateHUD.
	/// </summary>
	private float fade_out;
	private bool game_over = false;

	/// <summary>
	/// Orbit angles in degrees and distance for camera types 1 and 2. camera_mode_switch jumps to 1
	/// when an enemy appears or disappears and decays to 0, and old_camera_mode records whether an
	/// enemy was present on the last step.
	/// </summary>
	private float camera_angle_z = 90;
	private float camera_angle_x = -70;
	private float camera_distance = 5;
	private float camera_mode_switch;
	private int old_camera_mode;

	/// <summary>
	/// Set by PlayerDied. 0 selects the crewfire death overlay, 1 the crewko overlay, and any other
	/// value shows neither.
	/// </summary>
	private int death_type = 0;
	private float death_layer;

	/// <summary>
	/// Pause forces Time.timeScale to 0. Slow motion sets it to 0.1 whenever not paused.
	/// </summary>
	private bool paused;
	private bool slomo;

	/// <summary>
	/// Wave size. It starts at 5 and grows by 5 after each wave, so the sizes run 5, 10, 15, 20 and
	/// so on.
	/// </summary>
	public int spawn_how_many_bad_guys = 5;
	/// <summary>
	/// Places each bad guy on a random bearing around the player in the XY plane, rotated about Z,
	/// at a distance from 5 up to 5 + wave size. A wave of 5 lands between 5 and 10 units away.
	/// Waves whose size is a multiple of 10 also add size/10 enemy engines.
	/// </summary>
	public virtual void SpawnBadGuys()
	{
		// Relies on StartGame having named the player's engine "Player".
		GameObject player = GameObject.Find("Player");

		int i = 0;
		while (i < spawn_how_many_bad_guys)
		{
			// Float Random.Range, so the radius is continuous.
			Vector3 random_location = player.transform.position + Quaternion.AngleAxis(Random.Range(0f, 360f), new Vector3(0,0,1)) * new Vector3(Random.Range(5f, 5f+spawn_how_many_bad_guys), 0, 0);
			GameObject new_bad_guy = (GameObject)Object.Instantiate(bad_guy_object, random_location, Quaternion.identity);
			((RoboBugScript)new_bad_guy.GetComponent(typeof(RoboBugScript))).target = player;
			bad_guys.Push(new_bad_guy);
			i++;
		}

		// Sizes 10 and 20 give one and two engines; sizes 5 and 15 give none.
		if (spawn_how_many_bad_guys % 10 == 0)
		{
			i = 0;
			while (i < spawn_how_many_bad_guys/10)
			{
				    GameObject new_car = (GameObject)Object.Instantiate(steam_engine_object, new Vector3(Random.Range(-5f, 5f), Random.Range(-5f, 5f), -0.2f), Quaternion.identity);
				    // Named so that GameObject.Find("Player") never picks up an enemy engine.
				    new_car.name = "Enemy";
				    new_car.transform.rotation.SetEulerAngles(-90, 0, 0);
    
				    ((CarScript)new_car.GetComponent(typeof(CarScript))).target = player;

				    // Both bounds are ints, so the int overload is used and the radius is a whole
				    // number from size up to 2×size−1. A wave of 10 gives 10 to 19 units.
				    Vector3 random_location = player.transform.position + Quaternion.AngleAxis(Random.Range(0f, 360f), new Vector3(0,0,1)) * new Vector3(Random.Range(spawn_how_many_bad_guys, spawn_how_many_bad_guys*2), 0, 0);
				    new_car.transform.position = random_location;

				    cars.Push(new_car);

				    i++;
			}
		}

		// The next empty list spawns this larger wave.
		spawn_how_many_bad_guys += 5;
	}

	/// <summary>
	/// Enters title mode and creates the three title overlays. title_fade is set to 0 so that, once
	/// the game starts, UpdateGame fades these same objects out and destroys them.
	/// </summary>
	public virtual void StartTitle()
	{
		mode = _title_mode;

		title_background_object = (GameObject)Object.Instantiate(title_background);
		title_elements_object = (GameObject)Object.Instantiate(title_elements);
		title_text_object = (GameObject)Object.Instantiate(title_text);
		title_fade = 0;
	}

	/// <summary>
	/// Gives the live list itself, not a copy.
	/// </summary>
	public virtual Array GetCars()
	{
		return cars;
	}

	/// <summary>
	/// Returns the nearest car that is not an engine, not destroyed and has no next_car set, or
	/// null if there is none. Squared distance ranks the cars in the same order as true distance
	/// without a square root. ToBuiltin gives a typed array to loop over.
	/// </summary>
	public virtual GameObject FindClosestCar(Vector3 point)
	{
		GameObject[] cars_array = (GameObject[])cars.ToBuiltin(typeof(GameObject));
		GameObject closest_car = null;
		float closest_dist = 0;
		foreach (GameObject the_car in cars_array)
		{
			CarScript script = (CarScript)the_car.GetComponent(typeof(CarScript));
			if (script.is_engine || script.destroyed || script.next_car)
				continue;

			float dist_from_point = (point-the_car.transform.position).sqrMagnitude;
			// The null test lets the first qualifying car set the baseline distance. Ties keep the
			// earlier car.
			if (closest_car == null || dist_from_point < closest_dist)
			{
				closest_dist = dist_from_point;
				closest_car = the_car;
			}
		}
		return closest_car;
	}

	/// <summary>
	/// which 0, 1 or 2 picks one of three dials, each lazily cloned from the same prefab. val sets
	/// the needle, with one full turn per 1.0.
	/// </summary>
	public virtual void UpdateDial(int which, float val)
	{
		GameObject dial = null;

		if (which == 0)
		{
			if (!HUD_dial_object_one) HUD_dial_object_one = (GameObject)Object.Instantiate(HUD_dial_layer);
			dial = HUD_dial_object_one;
		}
		else if (which == 1)
		{
			if (!HUD_dial_object_two) HUD_dial_object_two = (GameObject)Object.Instantiate(HUD_dial_layer);
			dial = HUD_dial_object_two;
			// Dial two is lifted to y 0.064, and dial three is also moved to x 0.732. Dial one
			// keeps the prefab's position.
			Vector3 dial_position = dial.transform.position;
			dial_position.y = 0.064f;
			dial.transform.position = dial_position;
		}
		else if (which == 2)
		{
			if (!HUD_dial_object_three) HUD_dial_object_three = (GameObject)Object.Instantiate(HUD_dial_layer);
			dial = HUD_dial_object_three;
			Vector3 dial_position = dial.transform.position;
			dial_position.y = 0.064f;
			dial.transform.position = dial_position;
			dial_position = dial.transform.position;
			dial_position.x = 0.732f;
			dial.transform.position = dial_position;
		}

		// Quantises the value into 16 steps and wraps them. val 0.3 gives 4.8, floor 4, so
		// dial_four is used. val 1.0 gives 16 % 16 = 0. A negative product leaves a negative
		// remainder that matches no branch, so the dial keeps its previous look.
		int dial_mode = Mathf.FloorToInt(val * 16) % 16;

		GUITexture dial_component = (GUITexture)dial.GetComponent(typeof(GUITexture));
		// Steps 0–4 draw the frames as stored. Steps 5–8 flip vertically with a negative height,
		// 9–11 flip both ways and 12–15 flip only horizontally, so five textures make a full
		// circle.
		if (dial_mode == 0)
		{
			dial_component.texture = dial_zero;
			dial_component.pixelInset = new Rect(0, 0, 128, 56);
		}
		else if (dial_mode == 1)
		{
			dial_component.texture = dial_one;
			dial_component.pixelInset = new Rect(0, 0, 128, 56);
		}
		else if (dial_mode == 2)
		{
			dial_component.texture = dial_two;
			dial_component.pixelInset = new Rect(0, 0, 128, 56);
		}
		else if (dial_mode == 3)
		{
			dial_component.texture = dial_three;
			dial_component.pixelInset = new Rect(0, 0, 128, 56);
		}
		else if (dial_mode == 4)
		{
			dial_component.texture = dial_four;
			dial_component.pixelInset = new Rect(0, 0, 128, 56);
		}
		else if (dial_mode == 5)
		{
			dial_component.texture = dial_three;
			dial_component.pixelInset = new Rect(0, 110, 128, -184);
		}
		else if (dial_mode == 6)
		{
			dial_component.texture = dial_two;
			dial_component.pixelInset = new Rect(0, 110, 128, -184);
		}
		else if (dial_mode == 7)
		{
			dial_component.texture = dial_one;
			dial_component.pixelInset = new Rect(0, 110, 128, -184);
		}
		else if (dial_mode == 8)
		{
			dial_component.texture = dial_zero;
			dial_component.pixelInset = new Rect(0, 110, 128, -184);
		}
		else if (dial_mode == 9)
		{
			dial_component.texture = dial_one;
			dial_component.pixelInset = new Rect(128, 110, -128, -184);
		}
		else if (dial_mode == 10)
		{
			dial_component.texture = dial_two;
			dial_component.pixelInset = new Rect(128, 110, -128, -184);
		}
		else if (dial_mode == 11)
		{
			dial_component.texture = dial_three;
			dial_component.pixelInset = new Rect(128, 110, -128, -184);
		}
		else if (dial_mode == 12)
		{
			dial_component.texture = dial_four;
			dial_component.pixelInset = new Rect(128, 0, -128, 56);
		}
		else if (dial_mode == 13)
		{
			dial_component.texture = dial_three;
			dial_component.pixelInset = new Rect(128, 0, -128, 56);
		}
		else if (dial_mode == 14)
		{
			dial_component.texture = dial_two;
			dial_component.pixelInset = new Rect(128, 0, -128, 56);
		}
		else if (dial_mode == 15)
		{
			dial_component.texture = dial_one;
			dial_component.pixelInset = new Rect(128, 0, -128, 56);
		}
	}

	/// <summary>
	/// Shows a blinking edge marker toward the nearest joinable car when that car is off the framed
	/// part of the view, and removes it otherwise.
	/// </summary>
	public virtual void UpdateIndicator()
	{
		// min holds the left and top bounds and max holds the right and bottom bounds, which is
		// why the y clamp below takes max.y as its lower limit.
		Vector3 indicator_frame_min = new Vector3(0.055f, 0.945f, 0);
		Vector3 indicator_frame_max = new Vector3(0.75f, 0.33f, 0);
		// Measures from cars[0], the player's engine.
		GameObject closest_car = FindClosestCar(((GameObject)cars[0]).transform.position);
		if (!closest_car)
		{
			if (HUD_indicator_object)
				Object.Destroy(HUD_indicator_object);
			return;
		}
		Vector3 closest_car_position = closest_car.transform.position;


		GameObject player_camera = GameObject.Find("Game Camera");
		// The InverseTransformPoint and TransformPoint calls cancel each other, so the viewport
		// point is that of the car's world position.
		Vector3 localized_position = player_camera.transform.InverseTransformPoint(closest_car_position);

		Vector3 offset = new Vector3(-0.08f, 0.11f, 0);
		Vector3 viewport_location = ((Camera)player_camera.GetComponent(typeof(Camera))).WorldToViewportPoint(player_camera.transform.TransformPoint(localized_position));
		viewport_location += offset;
		bool out_of_bounds = false;
		// A car inside the frame counts as visible and needs no marker.
		if (viewport_location.x > indicator_frame_max.x || viewport_location.x < indicator_frame_min.x ||
			viewport_location.y < indicator_frame_max.y || viewport_location.y > indicator_frame_min.y)
			out_of_bounds = true;

		// Pins the marker to the nearest frame edge.
		viewport_location = new Vector3(Mathf.Clamp(viewport_location.x, indicator_frame_min.x, indicator_frame_max.x),
										Mathf.Clamp(viewport_location.y, indicator_frame_max.y, indicator_frame_min.y), 0);

		if (out_of_bounds)
		{
			if (!HUD_indicator_object)
				HUD_indicator_object = (GameObject)Object.Instantiate(HUD_indicator_layer);

			HUD_indicator_object.transform.position = viewport_location;

			// sin(4t) changes sign every π/4 ≈ 0.79 s, so the two frames alternate at that
			// interval.
			if (Mathf.Sin(Time.time * 4) > 0)
				((GUITexture)HUD_indicator_object.GetComponent(typeof(GUITexture))).texture = indicator_frame_two;
			else
				((GUITexture)HUD_indicator_object.GetComponent(typeof(GUITexture))).texture = indicator_frame_one;
		}
		else if (HUD_indicator_object)
		{
			Object.Destroy(HUD_indicator_object);
		}
	}

	/// <summary>
	/// Calls Remove on every old bad guy and car, resets wave and game-over state, and builds a
	/// fresh train. The player engine named "Player" is pushed first, followed by two cars at fixed
	/// offsets. HUD_object is created only once and survives restarts.
	/// </summary>
	public virtual void StartGame()
	{
		foreach (GameObject the_guy in bad_guys)
		{
			((RoboBugScript)the_guy.GetComponent(typeof(RoboBugScript))).Remove();
		}
		bad_guys.clear();


		foreach (GameObject the_car in cars)
		{
			((CarScript)the_car.GetComponent(typeof(CarScript))).Remove();
		}
		cars.clear();


		game_over = false;
		// The first wave is spawned by UpdateGame on its next frame, because bad_guys is now
		// empty.
		spawn_how_many_bad_guys = 5;
		mode = _game_mode;


		if (!HUD_object)
			HUD_object = (GameObject)Object.Instantiate(HUD_layer);


		GameObject new_car = (GameObject)Object.Instantiate(steam_engine_object, new Vector3(Random.Range(-5f, 5f), Random.Range(-5f, 5f), -0.2f), Quaternion.identity);
		new_car.name = "Player";
		new_car.transform.rotation.SetEulerAngles(-90, 0, 0);

		((CarScript)new_car.GetComponent(typeof(CarScript))).player_controlled = true;
		cars.Push(new_car);

		GameObject new_car_two = (GameObject)Object.Instantiate(steam_car_object, new_car.transform.position + new Vector3(-1.7f, 1.5f, 0), Quaternion.identity);
		new_car_two.name = "Car";
		new_car_two.transform.rotation.SetEulerAngles(-90, 0, 0);
		cars.Push(new_car_two);

		GameObject new_car_three = (GameObject)Object.Instantiate(steam_car_object, new_car.transform.position + new Vector3(-4f, -3f, 0), Quaternion.identity);
		new_car_three.name = "Car2";
		new_car_three.transform.rotation.SetEulerAngles(-90, 0, 0);
		cars.Push(new_car_three);
	}

	/// <summary>
	/// Every run opens on the title screen.
	/// </summary>
	public virtual void Start()
	{
		StartTitle();
	}

	/// <summary>
	/// Returns the nearest enemy engine, meaning any engine that is neither destroyed nor
	/// player-controlled, or null. EnemyDied uses the null result to detect victory.
	/// </summary>
	public virtual GameObject FindClosestEnemy(Vector3 point)
	{
		GameObject[] cars_array = (GameObject[])cars.ToBuiltin(typeof(GameObject));
		GameObject closest_car = null;
		float closest_dist = 0;
		foreach (GameObject the_car in cars_array)
		{
			CarScript script = (CarScript)the_car.GetComponent(typeof(CarScript));
			if (!script.is_engine || script.destroyed || script.player_controlled)
				continue;

			float dist_from_point = (point-the_car.transform.position).sqrMagnitude;
			if (closest_car == null || dist_from_point < closest_dist)
			{
				closest_dist = dist_from_point;
				closest_car = the_car;
			}
		}
		return closest_car;
	}

	/// <summary>
	/// Seconds left in which the soundtrack is held down after the victory sound. EnemyDied sets it
	/// to 12.
	/// </summary>
	private float victory_music_duck = 0.0f;

	/// <summary>
	/// Moves soundtrack_volume up at 0.2 per second, about 5 s from silent to full, or down at 0.3
	/// per second while the game is over or the victory duck is active. In game mode it also places
	/// the camera by cam_type. Update applies the volume to the audio source.
	/// </summary>
	public virtual void FixedUpdate()
	{
		if (!game_over && victory_music_duck == 0)
			soundtrack_volume = Mathf.MoveTowards(soundtrack_volume, 1, Time.deltaTime * 0.2f);
		else
			soundtrack_volume = Mathf.MoveTowards(soundtrack_volume, 0, Time.deltaTime * 0.3f);

		victory_music_duck = Mathf.Max(0, victory_music_duck - Time.deltaTime);

		if (mode == _game_mode)
		{
			GameObject player_camera = GameObject.Find("Game Camera");
			GameObject player = GameObject.Find("Player");
			// Type 0 places the camera six units back from the player along a fixed tilted
			// direction.
			if (cam_type == 0)
			{
				player_camera.transform.position = player.transform.position;
				player_camera.transform.forward = new Vector3(0, 0.4f, 1);
				camera_distance = 6;
				player_camera.transform.position = player_camera.transform.position + player_camera.transform.forward * -camera_distance;
			}
			else if (cam_type == 1)
			{
				player_camera.transform.position = player.transform.position;

				// Type 1 orbits the player at radius 3 under mouse control. Pitch is capped at −32
				// degrees, and the up vector (0,0,−1) makes world −Z "up" here.
				camera_angle_z += Input.GetAxis("Mouse X");
				camera_angle_x += Input.GetAxis("Mouse Y");
				camera_angle_x = Mathf.Min(camera_angle_x, -32);

				player_camera.transform.position = player_camera.transform.position + (
                    Quaternion.AngleAxis(camera_angle_z, new Vector3(0,0,1)) *
                    Quaternion.AngleAxis(camera_angle_x, new Vector3(0,1,0)) *
                    new Vector3(-3, 0, 0)) + new Vector3(0,0,-0.2f);

				player_camera.transform.LookAt(player.transform.position + new Vector3(0,0,-0.2f), new Vector3(0,0,-1));
			}
			else if (cam_type == 2)
			{
				// Type 2 keeps the player between the camera and the nearest enemy, or returns to
				// a default view when no enemy exists.
				player_camera.transform.position = player.transform.position;
				GameObject closest_car = FindClosestEnemy(player.transform.position);
				if (closest_car)
                {
					// A change between "enemy present" and "no enemy" restarts the one-second
					// ease-in.
					if (old_camera_mode == 0)
                    {
						old_camera_mode = 1;
						camera_mode_switch = 1;
                    }
				}
				else
                {
					if (old_camera_mode == 1)
					{
						old_camera_mode = 0;
						camera_mode_switch = 1;
					}
				}
				

				if (closest_car)
				{
					// Yaw in degrees of the direction to the enemy. Rotating (−3,0,0) by this yaw
					// puts the camera on the far side of the player from the enemy.
					Vector3 target_dir = (closest_car.transform.position-player.transform.position).normalized;
					float target_angle = Mathf.Atan2(target_dir.y, target_dir.x) * 180.0f/Mathf.PI;

					while (camera_angle_z > target_angle + 180) camera_angle_z -= 360;
					while (camera_angle_z < target_angle - 180) camera_angle_z += 360;

					// Lerp(target, current, k) keeps the fraction k of the current value. With the
					// switch at 0, k = 0.3^dt, so 70% of the gap closes per second. A 0.02 s step
					// gives k ≈ 0.976. With the switch at 1, k = 1 and the camera holds still.
					camera_angle_z = Mathf.Lerp(target_angle, camera_angle_z, Mathf.Pow(0.3f + (1-0.3f) * camera_mode_switch, Time.deltaTime));
					camera_angle_x = Mathf.Lerp(35, camera_angle_x, Mathf.Pow(0.3f + (1-0.3f) * camera_mode_switch, Time.deltaTime));
					camera_distance = Mathf.Lerp(3, camera_distance, Mathf.Pow(0.3f + (1-0.3f) * camera_mode_switch, Time.deltaTime));
				}
				else
                {
					camera_angle_z = Mathf.Lerp(90, camera_angle_z, Mathf.Pow(0.3f + (1 - 0.3f) * camera_mode_switch, Time.deltaTime));
					camera_angle_x = Mathf.Lerp(-70, camera_angle_x, Mathf.Pow(0.3f + (1 - 0.3f) * camera_mode_switch, Time.deltaTime));
					camera_distance = Mathf.Lerp(5, camera_distance, Mathf.Pow(0.3f + (1 - 0.3f) * camera_mode_switch, Time.deltaTime));
				}

				// Pitch never exceeds −32, whatever the lerp target.
				camera_angle_x = Mathf.Min(camera_angle_x, -32);

				player_camera.transform.position = player_camera.transform.position + (
					Quaternion.AngleAxis(camera_angle_z, new Vector3(0, 0, 1)) *
					Quaternion.AngleAxis(camera_angle_x, new Vector3(0, 1, 0)) *
					new Vector3(-3, 0, 0));

				// Keeps the direction of the orbit offset but sets its length to camera_distance,
				// which is 3 with an enemy and 5 without.
				player_camera.transform.position = (player_camera.transform.position-player.transform.position).normalized * camera_distance + player.transform.position;

				player_camera.transform.position = player_camera.transform.position + new Vector3(0, 0, -0.2f);
				player_camera.transform.LookAt(player.transform.position + new Vector3(0, 0, -0.2f), new Vector3(0, 0, -1));
				// The switch decays to 0 over one second.
				camera_mode_switch = Mathf.Max(0, camera_mode_switch - Time.deltaTime);
			}
		}
	}

	/// <summary>
	/// The HUD's copy of heat. It freezes once the game is over and is then drained in UpdateHUD.
	/// </summary>
	private float hud_heat;
	public virtual void UpdateHUDHeat(float heat)
	{
		if (!game_over)
			hud_heat = heat;
	}

	/// <summary>
	/// Default is type 2. Keys 1–3 in UpdateGame change it.
	/// </summary>
	private int cam_type = 2;

	/// <summary>
	/// Seconds of crew cringe overlay left. UpdateHUDDamaged sets it to 0.2 and UpdateHUD counts it
	/// down.
	/// </summary>
	private float cringe_time = 0.0f;
	public virtual void UpdateHUDDamaged()
	{
		cringe_time = 0.2f;
	}

	/// <summary>
	/// Called each game frame to redraw the indicator, the three dials and the heat, damage and
	/// death overlays.
	/// </summary>
	public virtual void UpdateHUD()
	{
		UpdateIndicator();

		GameObject player = GameObject.Find("Player");
		if (player)
		{
			CarScript playerScript = (CarScript)(player.GetComponent(typeof(CarScript)));
			if (playerScript)
			{
				// At a speed of 4.5 the dial completes a full turn and wraps to 0. A speed of 2.25
				// gives 0.5, which is step 8.
				UpdateDial(0, (playerScript.velocity+playerScript.drive_velocity).magnitude/4.5f);
				UpdateDial(1, playerScript.heat);
				UpdateDial(2, playerScript.damage);
			}
		}


		if (hud_heat > 0.7f)
		{
			if (!HUD_crewfire_object) HUD_crewfire_object = (GameObject)Object.Instantiate(HUD_crewfire_layer);
			// Alpha rises from 0 at heat 0.7 to 1 at 0.9. Heat 0.8 gives 0.5.
			float crewfire_alpha = Mathf.Min(1, (hud_heat - 0.7f)/0.2f);
			Color crewfire_color = ((GUITexture)(HUD_crewfire_object.GetComponent(typeof(GUITexture)))).color;
			crewfire_color.a = crewfire_alpha;
			((GUITexture)(HUD_crewfire_object.GetComponent(typeof(GUITexture)))).color = crewfire_color;
		}
		else if (HUD_crewfire_object)
		{
			Object.Destroy(HUD_crewfire_object);
		}

		// The cringe shows only while heat is below the crewfire level and the game is not over.
		if (hud_heat < 0.7f && cringe_time > 0 && !game_over)
		{
			if (!HUD_crew_cringe_object) HUD_crew_cringe_object = (GameObject)Object.Instantiate(HUD_crew_cringe_layer);
		}
		else if (HUD_crew_cringe_object)
		{
			Object.Destroy(HUD_crew_cringe_object);
		}

		if (hud_heat > 0.4f)
		{
			if (!HUD_fire_object) HUD_fire_object = (GameObject)Object.Instantiate(HUD_fire_layer);
			// Alpha rises from 0 at heat 0.4 to 1 at 0.6.
			float fire_alpha = Mathf.Min(1, (hud_heat - 0.4f)/0.2f);
			Color fire_color = ((GUITexture)(HUD_fire_object.GetComponent(typeof(GUITexture)))).color;
			fire_color.a = fire_alpha;
			((GUITexture)(HUD_fire_object.GetComponent(typeof(GUITexture)))).color = fire_color;
		}
		else if (HUD_fire_object)
		{
			Object.Destroy(HUD_fire_object);
		}


		// Brightness of the death overlay. It stays at 0.5 until fade_out reaches 0.5, then falls
		// to 0 at fade_out 1. fade_out 0.75 gives 0.25.
		float dead_shade = Mathf.Max(0, Mathf.Min(1, 2 - fade_out * 2)) * 0.5f;



		cringe_time = Mathf.Max(0, cringe_time - Time.deltaTime);

		// Drains the frozen heat at 1 per second so the fire overlays fade after death.
		if (game_over)
			hud_heat = Mathf.Max(0, hud_heat - Time.deltaTime);

		// Greys the crewfire death picture by writing the same shade to r, g and b.
		if (game_over && death_type == 0)
		{
			if (!HUD_crewfire_dead_object) HUD_crewfire_dead_object = (GameObject)Object.Instantiate(HUD_crewfire_dead_layer);
			Color crewfire_dead_color = ((GUITexture)(HUD_crewfire_dead_object.GetComponent(typeof(GUITexture)))).color;
			crewfire_dead_color.r = dead_shade;
			((GUITexture)(HUD_crewfire_dead_object.GetComponent(typeof(GUITexture)))).color = crewfire_dead_color;
			crewfire_dead_color = ((GUITexture)(HUD_crewfire_dead_object.GetComponent(typeof(GUITexture)))).color;
			crewfire_dead_color.g = dead_shade;
			((GUITexture)(HUD_crewfire_dead_object.GetComponent(typeof(GUITexture)))).color = crewfire_dead_color;
			crewfire_dead_color = ((GUITexture)(HUD_crewfire_dead_object.GetComponent(typeof(GUITexture)))).color;
			crewfire_dead_color.b = dead_shade;
			((GUITexture)(HUD_crewfire_dead_object.GetComponent(typeof(GUITexture)))).color = crewfire_dead_color;
		}
		else if (HUD_crewfire_dead_object)
		{
			Object.Destroy(HUD_crewfire_dead_object);
		}

		// Same greying for the crewko death picture.
		if (game_over && death_type == 1)
		{
			if (!HUD_crewko_dead_object) HUD_crewko_dead_object = (GameObject)Object.Instantiate(HUD_crewko_dead_layer);
			Color crewko_dead_color = ((GUITexture)(HUD_crewko_dead_object.GetComponent(typeof(GUITexture)))).color;
			crewko_dead_color.r = dead_shade;
			((GUITexture)(HUD_crewko_dead_object.GetComponent(typeof(GUITexture)))).color = crewko_dead_color;
			crewko_dead_color = ((GUITexture)(HUD_crewko_dead_object.GetComponent(typeof(GUITexture)))).color;
			crewko_dead_color.g = dead_shade;
			((GUITexture)(HUD_crewko_dead_object.GetComponent(typeof(GUITexture)))).color = crewko_dead_color;
			crewko_dead_color = ((GUITexture)(HUD_crewko_dead_object.GetComponent(typeof(GUITexture)))).color;
			crewko_dead_color.b = dead_shade;
			((GUITexture)(HUD_crewko_dead_object.GetComponent(typeof(GUITexture)))).color = crewko_dead_color;
		}
		else if (HUD_crewko_dead_object)
		{
			Object.Destroy(HUD_crewko_dead_object);
		}
	}

	/// <summary>
	/// Per-frame game logic, covering wave spawning, keys, title fade-out, the game-over blackout
	/// and restart, HUD and pause.
	/// </summary>
	public virtual void UpdateGame()
	{
		if (bad_guys.length == 0)
			SpawnBadGuys();

		// Tab toggles slow motion. While paused, only the flag changes, and the scale is applied
		// when the pause ends.
		if (Input.GetKeyDown("tab"))
		{
			slomo = !slomo;
			if (!paused)
				if (slomo) Time.timeScale = 0.1f;
				else Time.timeScale = 1;
		}

		if (Input.GetKeyDown("1"))
			cam_type = 0;
		if (Input.GetKeyDown("2"))
			cam_type = 1;
		if (Input.GetKeyDown("3"))
			cam_type = 2;


		// Fades the title overlays out after StartGame. When title_fade reaches 1 the overlays are
		// destroyed and this block stops running.
		if (title_fade < 1)
		{
			Color background_color = ((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color;
			background_color.a = 1 - title_fade;
			((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color = background_color;

			Color elements_color = ((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color;
			elements_color.a = 1 - title_fade;
			((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color = elements_color;

			Color text_color = ((GUITexture)(title_text_object.GetComponent(typeof(GUITexture)))).color;
			text_color.a = 1 - title_fade;
			((GUITexture)(title_text_object.GetComponent(typeof(GUITexture)))).color = text_color;
			title_fade = Mathf.Lerp(title_fade, 1, Time.deltaTime * 5);

			if (title_fade >= 1)
			{
				Object.Destroy(title_background_object);
				Object.Destroy(title_elements_object);
				Object.Destroy(title_text_object);
			}
		}

		if (game_over)
		{
			// At 0.27 per second the screen is fully black after about 3.7 s. The Min makes
			// fade_out land exactly on 1, so the restart test below fires.
			fade_out = Mathf.Min(1f, fade_out + Time.deltaTime * 0.27f);

			if (!blackout_object) blackout_object = (GameObject)Object.Instantiate(blackout_prefab);

			Color blackout_color = ((GUITexture)(blackout_object.GetComponent(typeof(GUITexture)))).color;
			blackout_color.a = fade_out;
			((GUITexture)(blackout_object.GetComponent(typeof(GUITexture)))).color = blackout_color;

			// StartGame clears game_over, so the next frame takes the branch that lifts the
			// blackout.
			if (fade_out == 1)
				StartGame();
		}
		else
		{
			// The blackout lifts in one second and is destroyed once fade_out reaches 0.
			fade_out = Mathf.Max(0, fade_out - Time.deltaTime);

			if (fade_out == 0)
				Object.Destroy(blackout_object);

			if (blackout_object)
			{
				Color blackout_color = ((GUITexture)(blackout_object.GetComponent(typeof(GUITexture)))).color;
				blackout_color.a = fade_out;
				((GUITexture)(blackout_object.GetComponent(typeof(GUITexture)))).color = blackout_color;
			}
		}

		UpdateHUD();


		// Escape toggles pause with a time scale of 0. Fades driven by Time.deltaTime then hold
		// still. Unpausing restores 0.1 or 1 according to slomo.
		if (Input.GetKeyDown("escape"))
		{
			paused = !paused;
			if (!paused)
				if (slomo) Time.timeScale = 0.1f;
				else Time.timeScale = 1;
			else
				Time.timeScale = 0;
		}
	}

	/// <summary>
	/// Title sequence. The background brightens toward white at rate 1, the elements start once the
	/// background passes 0.8, and the text appears once the elements pass 0.65. When the text alpha
	/// passes 0.9, StartGame runs and mode switches to the game. Colours are written before the
	/// levels advance, so each frame shows the previous frame's levels.
	/// </summary>
	public virtual void UpdateTitle()
	{
		Color background_color = ((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color;
		background_color.r = title_bg_color;
		((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color = background_color;
		background_color = ((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color;
		background_color.g = title_bg_color;
		((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color = background_color;
		background_color = ((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color;
		background_color.b = title_bg_color;
		((GUITexture)(title_background_object.GetComponent(typeof(GUITexture)))).color = background_color;

		Color elements_color = ((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color;
		elements_color.r = title_el_color;
		((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color = elements_color;
		elements_color = ((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color;
		elements_color.g = title_el_color;
		((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color = elements_color;
		elements_color = ((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color;
		elements_color.b = title_el_color;
		((GUITexture)(title_elements_object.GetComponent(typeof(GUITexture)))).color = elements_color;

		Color text_color = ((GUITexture)(title_text_object.GetComponent(typeof(GUITexture)))).color;
		text_color.a = title_text_alpha;
		((GUITexture)(title_text_object.GetComponent(typeof(GUITexture)))).color = text_color;

		title_bg_color = Mathf.Lerp(title_bg_color, 1, Time.deltaTime);

		if (title_bg_color > 0.8f)
			title_el_color = Mathf.Lerp(title_el_color, 1, Time.deltaTime * 0.5f);

		if (title_el_color > 0.65f)
			title_text_alpha = Mathf.Lerp(title_text_alpha, 1, Time.deltaTime * 0.5f);

		if (title_text_alpha > 0.9f)
			StartGame();
	}

	/// <summary>
	/// Only the first report counts. Later calls are ignored until StartGame clears game_over, so
	/// death_type and the sound stay those of the first death.
	/// </summary>
	public virtual void PlayerDied(int how)
	{
		if (!game_over)
		{
			game_over = true;
			death_type = how;
			AudioSource.PlayClipAtPoint(gameover_sound, GameObject.Find("Game Camera").transform.position);
		}
	}

	/// <summary>
	/// Plays the victory sound when no enemy engine remains. The origin is passed only to test
	/// whether any exists. It also ducks the music for 12 seconds.
	/// </summary>
	public virtual void EnemyDied()
	{
		if (!FindClosestEnemy(new Vector3(0,0,0)))
        {
			AudioSource.PlayClipAtPoint(victory_sound, GameObject.Find("Game Camera").transform.position);
			victory_music_duck = 12;
		}
	}

	/// <summary>
	/// Dispatches by mode and pushes the volume computed in FixedUpdate to the "Main Camera" audio
	/// source every frame.
	/// </summary>
	public virtual void Update()
	{
		if (mode == _game_mode)
			UpdateGame();
		if (mode == _title_mode)
			UpdateTitle();

		((AudioSource)GameObject.Find("Main Camera").GetComponent(typeof(AudioSource))).volume = soundtrack_volume;
	}

	/// <summary>
	/// Removes the first matching entry, or nothing if the object is absent. Emptying the list
	/// makes UpdateGame spawn the next wave.
	/// </summary>
	public virtual void BadGuyDied(GameObject the_guy)
	{
		int i = 0;
		for (; i < bad_guys.length; i++)
		{
			if ((GameObject)bad_guys[i] == the_guy)
			{
				bad_guys.RemoveAt(i);
				break;
			}
		}
		return;
	}
}
