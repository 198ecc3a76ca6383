/*
 * Base for game entities: descriptive strings, a per-instance id drawn from a static counter, and
 * a map of components keyed by their exact type. AddComponent creates the component, sets its
 * Owner to this object and registers it; GetComponent looks it up by that same type and returns
 * null when absent.
 */
using System;
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    public class GameObject
    {
        public string Id;
        public string Name;
        public string DisplayName;
        public string Description;
        public string Image;
        public string ImageGrayed;
        public static uint InstanceIdCounter = 1;
        /// <summary>
        /// Runs on each construction, so instances get 1, 2, 3 and so on in creation order.
        /// </summary>
        public uint InstanceId = InstanceIdCounter++;

        Dictionary<Type, GameObjectComponent> Components = new Dictionary<Type, GameObjectComponent>();
       
        public T AddComponent<T>()
        {
            T component = Activator.CreateInstance<T>();
            GameObjectComponent gameComponent = (object)component as GameObjectComponent;
            gameComponent.Owner = this;
            // Dictionary.Add throws if a component of this type is already present, so each type
            // is attached once.
            Components.Add(typeof(T), gameComponent);
            return component;
        }

        public object AddComponent(Type type)
        {
            object component = Activator.CreateInstance(type);
            GameObjectComponent gameComponent = component as GameObjectComponent;
            gameComponent.Owner = this;
            Components.Add(type, gameComponent);
            return component;
        }

        public T GetComponent<T>() where T : GameObjectComponent
        {
            GameObjectComponent componentW = null;
            if (Components.TryGetValue(typeof(T), out componentW))
            {
                return (T)(object)componentW;
            }
            return null;
        }
    }       
}
