/*
 * Declares appearance option enums; Elements and FacialHair are Yes/No choices whose default value
 * 0 is Yes.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace SytaVex
{
    public enum Elements { Yes, No }
    public enum FacialHair { Yes, No }
    public enum Gender { Male, Female }
    public enum HeadCovering { HeadCoverings_Base_Hair, HeadCoverings_No_FacialHair, HeadCoverings_No_Hair }
    public enum Race { Human, Elf }
    public enum SkinColor { White, Brown, Black, Elf }

}
