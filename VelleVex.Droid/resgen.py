#!/usr/bin/env python3
"""Makes the head's Resource ids with Debian's aapt, as the Android build would.

resgen.py <Resources dir> <AndroidManifest.xml> <out dir>: copies the resources with the lower-case file names aapt
wants, runs aapt, and writes <out dir>/Resource.g.cs with the ids under the resources' own file names.
"""
import os, re, shutil, subprocess, sys

res, manifest, out = sys.argv[1:4]
work = os.path.join(out, "res")
shutil.rmtree(work, ignore_errors=True)
names = {}
for folder in os.listdir(res):
    os.makedirs(os.path.join(work, folder))
    for f in os.listdir(os.path.join(res, folder)):
        names[os.path.splitext(f)[0].lower()] = os.path.splitext(f)[0]
        shutil.copy(os.path.join(res, folder, f), os.path.join(work, folder, f.lower()))
gen = os.path.join(out, "gen")
os.makedirs(gen, exist_ok=True)
subprocess.run(["aapt", "package", "-f", "-m", "-J", gen, "-M", manifest, "-S", work,
                "-I", "/usr/share/android-framework-res/framework-res.apk"], check=True)
java = open(next(os.path.join(d, f) for d, _, fs in os.walk(gen) for f in fs if f == "R.java")).read()
cs = ["namespace DalraBex.Mobile.Apps.Droid {", "\tpublic partial class Resource {"]
for kind, body in re.findall(r"public static final class (\w+) \{(.*?)\n    \}", java, re.S):
    cs.append("\t\tpublic partial class %s {" % kind.capitalize())
    for name, value in re.findall(r"public static final int (\w+)=(0x[0-9a-f]+);", body):
        cs.append("\t\t\tpublic const int %s = %s;" % (names.get(name, name), value))
    cs.append("\t\t}")
cs += ["\t}", "}", "namespace VelleVex.Droid {", "\tpublic partial class Resource : global::DalraBex.Mobile.Apps.Droid.Resource { }", "}"]
open(os.path.join(out, "Resource.g.cs"), "w").write("\n".join(cs) + "\n")
