/*
 * Provides a UnityEngine.Debug whose Log method throws its text away, plus several System.Windows
 * types. InputTextTyper tracks the single TextBlock now taking typed input and raises begin and
 * end events around it. XmlData is a tree node with case-insensitive name/value lookup, built from
 * NameValuePair entries. App extends Application with a static Singleton, a MainPage and an
 * elapsed-seconds field.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Calls compile and do nothing, so nothing is logged.
        /// </summary>
        public static void Log (string text)
        {
        
        }
    }
}

namespace System.Windows
{
	    
	
	public class InputTextTyper
	{
		public System.Windows.Controls.TextBlock TextBind;
		
		
		public event Controls.OnBeginTextInput BeginTextEvent;
		public event Controls.OnEndTextInput EndTextEvent;
		
		
		
		/// <summary>
		/// An existing binding is ended first, so EndTextEvent fires for the old block before
		/// BeginTextEvent fires for the new one.
		/// </summary>
		public void BeginTextInput( Controls.TextBlock textblock)
		{
			// end existing one if exists
			if ( TextBind !=null)
			{
				End();
			}
			
			TextBind = textblock;
			if (BeginTextEvent != null)
			{
				
				BeginTextEvent( textblock);
			}
			
		}
		
		/// <summary>
		/// EndTextEvent gets whatever is bound, even null if nothing was. The binding is then
		/// cleared.
		/// </summary>
		public void End()
		{
			if ( EndTextEvent != null)
			{
				EndTextEvent(TextBind);
			}
			
			TextBind = null;
		}
		
	}
		

	
	
	public class XmlData
	{
	    public string Type;
	    
	    public XmlData Parent;
	    public XmlData Root;
	    public bool IsProperty;
	    
	    public List<NameValuePair> NameValues = new List<NameValuePair>();
	    public List<XmlData> Children = new List<XmlData>();
	    
	    /// <summary>
	    /// The match ignores case because both sides are lowercased. Only the first match is
	    /// removed: with "Id" and "ID" stored, Remove("id") drops "Id" and keeps "ID".
	    /// </summary>
	    public void Remove( string name)
	    {
	        name = name.ToLower();
	        for (int i = 0; i < NameValues.Count; ++i)
	        {
	            if ( NameValues[i].Name.ToLower() == name)
	            {
	                NameValues.RemoveAt(i);
	                return;
	            }
	        }
	    
	    }
	    
	    /// <summary>
	    /// Returns the value of the first case-insensitive name match, or null when no name
	    /// matches.
	    /// </summary>
	    public string GetValue( string name)
	    {
	        name = name.ToLower();
	        for (int i = 0; i < NameValues.Count; ++i)
	        {
	            if ( NameValues[i].Name.ToLower() == name)
	            {
	                return NameValues[i].Value;
	            }
	        }
	        
	        return null;
	    }
	}
	
		
	public struct NameValuePair
	{
	    public string Name;
	    public string Value;
	   
	    public NameValuePair( string name, string value)
	    {
	        Name = name;
	        Value = value;
	    }
	}
	

    public class App : Application
    {
        public static App Singleton;
        public DarkQuestSilverlight.MainPage MainPage = new DarkQuestSilverlight.MainPage();
        
        
        public float mTotalSecondsElapsed; 
    }
}
