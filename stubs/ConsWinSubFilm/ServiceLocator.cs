// Stand-in for the host's film-module service locator (ConsWinSubFilm): hands out the DICOM display's services.
using System;
using Autofac;
using ConsWinSubDicomDisplayUC;

namespace ConsWinSubFilm
{
    public static class ServiceLocator
    {
        private static readonly Lazy<IContainer> Container = new Lazy<IContainer>(() =>
        {
            var builder = new ContainerBuilder();
            builder.Register<IDcmCornerInfoHelper>(c => new DcmCornerInfoHelper()).SingleInstance();
            return builder.Build();
        });

        public static T GetRepository<T>() => Container.Value.Resolve<T>();
    }
}
