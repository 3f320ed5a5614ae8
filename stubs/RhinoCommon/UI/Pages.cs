// Stand-in for RhinoCommon's Rhino.UI pages (Rhino can't be had here): the options and object-properties pages, written from what the project calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;

namespace Rhino.UI
{
    public abstract class StackedDialogPage
    {
        protected StackedDialogPage(string englishPageTitle) { EnglishPageTitle = englishPageTitle; }
        public virtual string EnglishPageTitle { get; }
        public virtual string LocalPageTitle => EnglishPageTitle;
        public virtual object PageControl => null;
        public virtual bool OnActivate(bool active) => true;
        public virtual bool OnApply() => true;
        public virtual void OnCancel() { }
    }

    public abstract class OptionsDialogPage : StackedDialogPage
    {
        protected OptionsDialogPage(string englishPageTitle) : base(englishPageTitle) { }
    }

    public class ObjectPropertiesPageEventArgs : EventArgs
    {
        public ObjectPropertiesPageEventArgs(RhinoDoc doc, RhinoObject[] objects) { Document = doc; Objects = objects; }
        public RhinoDoc Document { get; }
        public RhinoObject[] Objects { get; }
        public int ObjectCount => Objects.Length;
    }

    public abstract class ObjectPropertiesPage
    {
        public virtual string EnglishPageTitle => GetType().Name;
        public virtual string LocalPageTitle => EnglishPageTitle;
        public virtual ObjectType SupportedTypes => ObjectType.AnyObject;
        public virtual object PageControl => null;
        public virtual Icon PageIcon(Size sizeInPixels) => null;
        public virtual bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;
        public virtual void UpdatePage(ObjectPropertiesPageEventArgs e) { }
    }

    public class ObjectPropertiesPageCollection
    {
        public List<ObjectPropertiesPage> Pages { get; } = new List<ObjectPropertiesPage>();
        /// <summary>
        /// Add only keeps the page in Pages here; in Rhino the collection hands the page to the
        /// Properties panel.
        /// </summary>
        public void Add(ObjectPropertiesPage page) => Pages.Add(page);
    }
}
