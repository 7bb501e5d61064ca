/*
 * Builds a tree of named categories, each holding a link to its parent and its children keyed by
 * id. MakeCategoryDictionary turns a list of definitions into top-level categories and passes each
 * one's child definitions to MakeSubCategories. That method adds them through AddSubCategory, so
 * the parent link and the child entry are always set together. Siblings sort by sortingOrder,
 * which is handed out by list position, and CompareTo falls back to the name on a tie.
 */
using System.Collections.Generic;
using UnityEngine;

namespace chronicle{

    //used for making a hierarchical directory of various things
    public class Category : System.IComparable<Category>{
        public string id { get; protected set; }
        public string name { get; protected set; }
        public Texture2D icon { get; protected set; }
        public int sortingOrder { get; protected set; }
        public Category parent { get; protected set; }

        /// <summary>
        /// Follows parent links upward until one is null, so a top-level category returns itself.
        /// </summary>
        public Category root{
            get{
                var root = this;
                while(root.parent != null)
                    root = root.parent;
                return root;
            }
        }

        /// <summary>
        /// Keyed by each child's id; adding a second child with an id already present makes
        /// Dictionary.Add throw, and the first child stays in place.
        /// </summary>
        public Dictionary<string, Category> subCategories { get; protected set; } = new Dictionary<string, Category>();

        public Category(string _id, string _name, Texture2D _icon = null, int _sortingOrder = 0, Category _parent = null){
            id = _id;
            name = _name;
            icon = _icon;
            sortingOrder = _sortingOrder;
            parent = _parent;
        }

        /* for ease of access */
        public Category this[string _id] => subCategories[_id];

        /// <summary>
        /// A lower sortingOrder sorts first, and only a tie falls through to the name, so orders 0
        /// and 1 sort by order alone whatever their names.
        /// </summary>
        public int CompareTo(Category _other){
            var res = sortingOrder.CompareTo(_other.sortingOrder);
            if(res != 0)
                return res;
            return name.CompareTo(_other.name);
        }

        public Category AddSubCategory(string _id, string _name, Texture2D _icon = null, int _sortingOrder = 0){
            var category = new Category(_id, _name, _icon, _sortingOrder, this);
            subCategories.Add(_id, category);
            return category;
        }

        public static Dictionary<string, Category> MakeCategoryDictionary(List<CategoryDefinition> _categories){
            var dict = new Dictionary<string, Category>();

            foreach(var categoryDef in _categories){
                // dict.Count is read before this category is added, so the first definition gets
                // order 0, the second 1, and so on.
                var category = new Category(categoryDef.id, categoryDef.name, categoryDef.icon, dict.Count);
                MakeSubCategories(category, categoryDef.subCategories);
                dict.Add(categoryDef.id, category);
            }

            return dict;
        }

        private static void MakeSubCategories(Category _category, List<CategoryDefinition> _subCategories){
            _subCategories.ForEach(
                c =>
                    _category.AddSubCategory(c.id, c.name, c.icon, _category.subCategories.Count)
            );
        }

        /// <summary>
        /// Formats the parent first through its own ToString, so a child named Bow under a root
        /// named Weapons reads "[Weapons] =&gt; [Bow]".
        /// </summary>
        public override string ToString(){
            if(parent != null)
                return string.Format("{0} => [{1}]", parent, name);
            return string.Format("[{0}]", name);
        }
    }
}
