#!/usr/bin/env node
// Stand-in for the Smart-i product's other programs, which SmartIManager starts and this
// repository does not hold. It is laid out under their names; it says what it stands for and
// what it was started with, then runs until it is stopped.
const path = require("path");

const programs = {
    "dotnet.exe": "the SmartIAdmin API (dotnet)",
    "SmartI-Admin.exe": "the SmartI Admin UI",
    "Smart-i.exe": "the Smart-i app",
    "service.js": "the SmartI mail server (npm start in smtp-server)"
};
const name = path.basename(process.argv[1]);
console.log("%s stand-in for %s: pid %d, arguments %j, folder %s",
    name, programs[name], process.pid, process.argv.slice(2), process.cwd());
setInterval(() => {}, 60 * 60 * 1000);
