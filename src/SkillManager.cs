/*
 * Holds the skill prefabs and element materials in a scene singleton, and offers one static helper
 * that spawns a networked skill object and initializes it before the spawn completes.
 */
using Fusion;
using EvraRex;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace chronicle
{
    public class SkillManager : MonoBehaviour
    {
        private static SkillManager _instance;

        [Header("Base Skills")]
        public GameObject skill_levitate;
        public GameObject skill_push;
        public GameObject skill_createShape_orb;
        public GameObject skill_createShape_thorn;
        public GameObject skill_createShape_wall;

        [Header("Elemente")]
        public Material element_air;
        public Material element_water;
        public Material element_copper;
        public Material element_iron;
        public Material element_gold;

        /// <summary>
        /// Logs an error when none is registered but still returns null.
        /// </summary>
        public static SkillManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    Debug.LogError("SkillManager instance is null!");
                }
                return _instance;
            }
        }

        private void Awake()
        {
            Debug.Log("- " + EvraRex.Debug.Colorize("[SkillManager]", EvraRex.Debug.blue) + " loaded");

            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                _instance = this;
            }
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// The prefab must carry a SkillInteraction, both for the spawn callback and for the return
        /// value. InitByHost runs inside the callback, so caster and skill are set on the object as
        /// part of its spawn.
        /// </summary>
        public static SkillInteraction SpawnSkill(GameObject _prefab, UnitBase _caster, Skill _skill, Vector3 _position, Quaternion _rotation)
        {
            var _netObj = NetworkManager.Spawn(_prefab, _position, _rotation, null, (runner, o) =>
            {
                o.GetComponent<SkillInteraction>().InitByHost(_caster, _skill);
            });

            return _netObj.GetComponent<SkillInteraction>();
        }
    }
}
